/*
 * Defines the library's exception types, all deriving from ApplicationException through
 * CustomException. Each subclass only passes a message, and sometimes an inner exception, to its
 * base. The two file-related types also keep the affected full path in a settable FullPath
 * property, so a handler can report which file failed.
 */
using System;

namespace DriveExportLIB
{
    public class CustomException : ApplicationException
    {
        public CustomException(string message) : base(message){ }

        public CustomException(string message, Exception innerException) : base(message, innerException){ }
    }

    public class GeneralErrorDownload : CustomException
    {
        public GeneralErrorDownload(string message, Exception innerException) : base(message, innerException) { }
    }

    public class MyPathTooLongException : CustomException
    {
        public string FullPath { get; set; }

        /// <summary>
        /// FullPath is set after the base constructor runs and is not checked, so it can be null or
        /// empty.
        /// </summary>
        public MyPathTooLongException(string message, Exception innerException, string fullPath) : base(message, innerException){
            this.FullPath = fullPath;       
        }
    }

    public class ExportedFileIsEmptyException : CustomException
    {
        public string FullPath { get; set; }

        public ExportedFileIsEmptyException(string message, string fullPath) : base(message){
            this.FullPath = fullPath;       
        }
    }
    
    public class WrongFileMD5 : CustomException
    {
        public WrongFileMD5(string message) : base(message) { }
    }

}
