/*
 * Declares a serializable mail priority with High, Normal and Low levels.
 */
using System;
using System.Web.Configuration;
using System.Net.Mail;
using System.Net.Configuration;


namespace JALMENIA.ApplicationStandard.Util.Mail
{
    [Serializable]
    public enum ServiceMailPriority { High, Normal, Low };
}
