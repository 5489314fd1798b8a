/*
 * Holds a type filter: a flag for accepting every type and an untyped list of entries, which
 * starts empty and is never replaced.
 */
using System.Collections;

namespace JALMENIA.ApplicationStandard.ApplicationBlocks.ExceptionManagement
{
	public class TypeFilter
	{
		private bool acceptAllTypes = false;

		private ArrayList types = new ArrayList();

		public bool AcceptAllTypes
		{
			get
			{
				return acceptAllTypes;
			}
			set
			{
				acceptAllTypes = value;
			}
		}

		public ArrayList Types
		{
			get
			{
				return types;
			}
		}
	}
}
