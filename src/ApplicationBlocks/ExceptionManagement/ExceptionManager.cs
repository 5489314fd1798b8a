using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Xml;

namespace JALMENIA.ApplicationStandard.ApplicationBlocks.ExceptionManagement
{
	/// <summary>
	/// Publishes exceptions to the publishers of the exceptionManagement configuration section.
	/// </summary>
	public sealed class ExceptionManager
	{
		private const string configSection = "exceptionManagement";

		private ExceptionManager()
		{
		}

		/// <summary>
		/// Hands the exception to every publisher that is on and whose filters take its type; with no
		/// configuration section, the <see cref="ExceptionXMLPublisher"/> gets it with no settings.
		/// </summary>
		/// <param name="exception">The exception to publish.</param>
		/// <param name="additionalInfo">A collection of additional information about the exception.</param>
		public static void Publish(Exception exception, NameValueCollection additionalInfo)
		{
			ExceptionManagementSettings settings = (ExceptionManagementSettings)ConfigurationManager.GetSection(configSection);

			if (settings == null)
			{
				((IExceptionXmlPublisher)new ExceptionXMLPublisher()).Publish(SerializeToXml(exception, additionalInfo), null);
				return;
			}

			if (settings.Mode == ExceptionManagementMode.Off)
				return;

			foreach (PublisherSettings publisher in settings.Publishers)
			{
				if (publisher.Mode == PublisherMode.Off)
					continue;
				if (!IsAccepted(publisher.IncludeTypes, exception.GetType()) || IsAccepted(publisher.ExcludeTypes, exception.GetType()))
					continue;

				object instance = Activator.CreateInstance(publisher.AssemblyName, publisher.TypeName).Unwrap();

				if (publisher.ExceptionFormat == PublisherFormat.Xml)
					((IExceptionXmlPublisher)instance).Publish(SerializeToXml(exception, additionalInfo), publisher.OtherAttributes);
				else
					((IExceptionPublisher)instance).Publish(exception, additionalInfo, publisher.OtherAttributes);
			}
		}

		private static bool IsAccepted(TypeFilter typeFilter, Type exceptionType)
		{
			if (typeFilter.AcceptAllTypes)
				return true;

			foreach (TypeInfo typeInfo in typeFilter.Types)
			{
				if (typeInfo.ClassType == exceptionType || (typeInfo.IncludeSubClasses && exceptionType.IsSubclassOf(typeInfo.ClassType)))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Writes the additional information and each exception of the InnerException chain into an
		/// Xml document; the keys stay in attributes, as they need not be Xml names.
		/// </summary>
		private static XmlDocument SerializeToXml(Exception exception, NameValueCollection additionalInfo)
		{
			XmlDocument document = new XmlDocument();
			XmlElement root = document.CreateElement("ExceptionInformation");
			document.AppendChild(root);

			XmlElement information = document.CreateElement("AdditionalInformation");
			root.AppendChild(information);
			if (additionalInfo != null)
			{
				foreach (string key in additionalInfo.AllKeys)
				{
					XmlElement property = document.CreateElement("Property");
					property.SetAttribute("Name", key);
					property.InnerText = additionalInfo[key];
					information.AppendChild(property);
				}
			}

			for (Exception current = exception; current != null; current = current.InnerException)
			{
				XmlElement element = document.CreateElement("Exception");
				element.SetAttribute("ExceptionType", current.GetType().FullName);
				element.SetAttribute("Message", current.Message);
				element.SetAttribute("Source", current.Source);
				XmlElement stackTrace = document.CreateElement("StackTrace");
				stackTrace.InnerText = current.StackTrace;
				element.AppendChild(stackTrace);
				root.AppendChild(element);
			}

			return document;
		}
	}
}
