using System;
using System.Collections.Specialized;
using System.Xml;

namespace JALMENIA.ApplicationStandard.ApplicationBlocks.ExceptionManagement
{
	/// <summary>
	/// This indicates whether the Application Block is turned &quot;On&quot; or &quot;Off&quot;.
	/// </summary>
	public enum ExceptionManagementMode
	{
		/// <summary>
		/// Exception Management for Application Blocks is <b>Off</b>.
		/// </summary>
		Off,
		/// <summary>
		/// Exception Management for Application Blocks is <b>On</b>.
		/// </summary>
		On
	}

	/// <summary>
	/// This specifies whether the Publisher is &quot;On&quot; or &quot;Off&quot;
	/// </summary>
	public enum PublisherMode
	{
		/// <summary>
		/// The Publisher is turned off.
		/// </summary>
		Off,
		/// <summary>
		/// The Publisher is turned on.
		/// </summary>
		On
	}

	/// <summary>
	/// Specifies the form in which a Publisher receives exception data.
	/// </summary>
	public enum PublisherFormat
	{
		/// <summary>
		/// This causes the publisher to work on instances of <see cref="Exception"/>.
		/// </summary>
		Exception = 0,
		/// <summary>
		/// This causes the publisher to work on an Xml Document which contains formatted exception data.
		/// </summary>
		Xml = 1
	}

	/// <summary>
	/// Defines a Publisher that handles <see cref="Exception"/> instances.
	/// </summary>
	public interface IExceptionPublisher
	{
		/// <summary>
		/// Method which handles <see cref="Exception"/> instances.
		/// </summary>
		/// <param name="exception">An instance of <see cref="Exception"/> to be published.</param>
		/// <param name="additionalInfo">A collection containing additional information about the exception.</param>
		/// <param name="configSettings">A collection containing Key value pairs of configuration settings
		/// for this Publisher.</param>
		void Publish(Exception exception, NameValueCollection additionalInfo, NameValueCollection configSettings);
	}

	/// <summary>
	/// Defines a Publisher that handles exception data as Xml.
	/// </summary>
	public interface IExceptionXmlPublisher
	{
		/// <summary>
		/// Method which handles an Xml document containing exception data.
		/// </summary>
		/// <param name="exceptionInfo">An Xml document containing the exception data.</param>
		/// <param name="configSettings">A collection containing Key value pairs of configuration settings
		/// for this Publisher.</param>
		void Publish(XmlDocument exceptionInfo, NameValueCollection configSettings);
	}
}
