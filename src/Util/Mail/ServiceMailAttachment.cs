/*
 * Carries one mail attachment as a file name and its raw bytes, plus a list type for several; both
 * are marked Serializable.
 */
using System;
using System.Collections.Generic;

namespace JALMENIA.ApplicationStandard.Util.Mail
{
    /// <summary>
    /// Clase para el manejo de los attachments de los EmailServices.
    /// </summary>
    [Serializable]
    public class ServiceMailAttachment
    {
        private string _fileName;
        /// <summary>
        /// Holds the whole file content in memory; null until assigned.
        /// </summary>
        private byte[] _attachment;

        public string FileName
        {
            get { return _fileName; }
            set { _fileName = value; }
        }

        public byte[] Attachment
        {
            get { return _attachment; }
            set { _attachment = value; }
        }
    }

    [Serializable]
    public class ListServiceMailAttachment : List<ServiceMailAttachment>
    {

    }
}
