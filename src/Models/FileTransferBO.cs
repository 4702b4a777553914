/*
 * Serializable pair of a file name and its raw byte content.
 */
using System;

namespace SerialPortSender.Models
{
    [Serializable]
    public class FileTransferBO
    {
        public string FileName;
        public byte[] FileContent;
    }
}
