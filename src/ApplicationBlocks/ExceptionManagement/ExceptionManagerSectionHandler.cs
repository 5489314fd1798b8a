using System;
using System.Configuration;
using System.Xml;

namespace JALMENIA.ApplicationStandard.ApplicationBlocks.ExceptionManagement
{
	/// <summary>
	/// Builds the <see cref="ExceptionManagementSettings"/> from the exceptionManagement section:
	/// &lt;exceptionManagement mode="on|off"&gt; holding &lt;publisher assembly="" type="" mode="on|off"
	/// exceptionFormat="xml" include="" exclude="" .../&gt; elements.
	/// </summary>
	public class ExceptionManagerSectionHandler : IConfigurationSectionHandler
	{
		/// <summary>
		/// Every publisher attribute other than the known ones goes into its OtherAttributes.
		/// </summary>
		public object Create(object parent, object configContext, XmlNode section)
		{
			ExceptionManagementSettings settings = new ExceptionManagementSettings();

			XmlAttribute mode = section.Attributes["mode"];
			if (mode != null && mode.Value.ToLower() == "off")
				settings.Mode = ExceptionManagementMode.Off;

			foreach (XmlNode node in section.SelectNodes("publisher"))
			{
				PublisherSettings publisher = new PublisherSettings();
				foreach (XmlAttribute attribute in node.Attributes)
				{
					switch (attribute.Name)
					{
						case "assembly":
							publisher.AssemblyName = attribute.Value;
							break;
						case "type":
							publisher.TypeName = attribute.Value;
							break;
						case "mode":
							publisher.Mode = attribute.Value.ToLower() == "off" ? PublisherMode.Off : PublisherMode.On;
							break;
						case "exceptionFormat":
							publisher.ExceptionFormat = attribute.Value.ToLower() == "xml" ? PublisherFormat.Xml : PublisherFormat.Exception;
							break;
						case "include":
							publisher.IncludeTypes = LoadTypeFilter(attribute.Value);
							break;
						case "exclude":
							publisher.ExcludeTypes = LoadTypeFilter(attribute.Value);
							break;
						default:
							publisher.OtherAttributes.Add(attribute.Name, attribute.Value);
							break;
					}
				}
				settings.AddPublisher(publisher);
			}

			return settings;
		}

		/// <summary>
		/// Type names separated by ";": "*" takes all types, a leading "+" also takes the subclasses.
		/// </summary>
		private static TypeFilter LoadTypeFilter(string types)
		{
			TypeFilter typeFilter = new TypeFilter();
			foreach (string type in types.Split(';'))
			{
				string typeName = type.Trim();
				if (typeName.Length == 0)
					continue;
				if (typeName == "*")
				{
					typeFilter.AcceptAllTypes = true;
					continue;
				}

				TypeInfo typeInfo = new TypeInfo();
				if (typeName.StartsWith("+"))
				{
					typeInfo.IncludeSubClasses = true;
					typeName = typeName.Substring(1);
				}
				typeInfo.ClassType = Type.GetType(typeName, true);
				typeFilter.Types.Add(typeInfo);
			}
			return typeFilter;
		}
	}
}
