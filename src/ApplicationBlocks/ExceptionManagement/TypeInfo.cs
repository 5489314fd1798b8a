/*
 * Pairs a Type with a flag for including its subclasses; ClassType stays null and the flag false
 * until set.
 */
using System;

namespace JALMENIA.ApplicationStandard.ApplicationBlocks.ExceptionManagement
{
	public class TypeInfo
	{
		private bool includeSubClasses = false;

		private Type classType;

		public bool IncludeSubClasses
		{
			get
			{
				return includeSubClasses;
			}
			set
			{
				includeSubClasses = value;
			}
		}

		public Type ClassType
		{
			get
			{
				return classType;
			}
			set
			{
				classType = value;
			}
		}
	}
}
