using System.Collections.Specialized;

namespace JALMENIA.ApplicationStandard.ApplicationBlocks.ExceptionManagement
{
	/// <summary>
	/// Defines the settings of one exception publisher.
	/// </summary>
	public class PublisherSettings
	{
		private PublisherMode mode = PublisherMode.On;
		private PublisherFormat exceptionFormat = PublisherFormat.Exception;
		private string assemblyName;
		private string typeName;
		private TypeFilter includeTypes = new TypeFilter();
		private TypeFilter excludeTypes = new TypeFilter();
		private NameValueCollection otherAttributes = new NameValueCollection();

		/// <summary>
		/// Takes every exception type until an include filter is given.
		/// </summary>
		public PublisherSettings()
		{
			includeTypes.AcceptAllTypes = true;
		}

		/// <summary>
		/// Gets or sets whether the publisher is on or off.
		/// </summary>
		public PublisherMode Mode
		{
			get
			{
				return mode;
			}
			set
			{
				mode = value;
			}
		}

		/// <summary>
		/// Gets or sets the form in which the publisher receives exception data.
		/// </summary>
		public PublisherFormat ExceptionFormat
		{
			get
			{
				return exceptionFormat;
			}
			set
			{
				exceptionFormat = value;
			}
		}

		/// <summary>
		/// Gets or sets the name of the assembly that holds the publisher.
		/// </summary>
		public string AssemblyName
		{
			get
			{
				return assemblyName;
			}
			set
			{
				assemblyName = value;
			}
		}

		/// <summary>
		/// Gets or sets the full type name of the publisher.
		/// </summary>
		public string TypeName
		{
			get
			{
				return typeName;
			}
			set
			{
				typeName = value;
			}
		}

		/// <summary>
		/// Gets or sets the exception types that the publisher takes.
		/// </summary>
		public TypeFilter IncludeTypes
		{
			get
			{
				return includeTypes;
			}
			set
			{
				includeTypes = value;
			}
		}

		/// <summary>
		/// Gets or sets the exception types that the publisher leaves out.
		/// </summary>
		public TypeFilter ExcludeTypes
		{
			get
			{
				return excludeTypes;
			}
			set
			{
				excludeTypes = value;
			}
		}

		/// <summary>
		/// Gets the publisher's other configuration attributes, handed to it when it publishes.
		/// </summary>
		public NameValueCollection OtherAttributes
		{
			get
			{
				return otherAttributes;
			}
		}
	}
}
