using System;
using System.Text;
using System.Xml.Serialization;

namespace Mirovex.Core.Interface.Data
{
    /// <summary>
    /// The answer to a CmdObject: its command and ID, the value the command returned, and the
    /// error when it failed.
    /// </summary>
    [XmlInclude(typeof(Alert))]
    public class CmdResult
    {
        public CmdResult()
        {
        }

        public CmdResult(string command, int id)
        {
            Command = command;
            ID = id;
        }

        public string Command { get; set; }
        public int ID { get; set; }
        public string ErrorMessage { get; set; }
        public object CommandResponse { get; set; }

        /// <summary>
        /// The framed response: the header, then this result's UTF-8 XML.
        /// </summary>
        public MessageBuffer PackageData()
        {
            byte[] payload = Encoding.UTF8.GetBytes(CoreHelper.ToXMLString(this, false));
            MessageBuffer buffer = new MessageBuffer();
            buffer.Add(BitConverter.GetBytes(payload.Length), 4);
            buffer.Add(BitConverter.GetBytes(1), 4);    // SegCount
            buffer.Add(BitConverter.GetBytes(0), 4);    // Flags
            buffer.Add(payload, payload.Length);
            return buffer;
        }
    }

    /// <summary>
    /// The response of a command that threw.
    /// </summary>
    public class Alert
    {
        public Alert()
        {
        }

        public Alert(Exception ex)
        {
            Message = ex.Message;
        }

        public string Message { get; set; }
    }
}
