using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Mirovex.Core.Interface.Data
{
    /// <summary>
    /// A command request: the name of a controller method, its parameters and the client's ID,
    /// which the result carries back.
    /// </summary>
    public class CmdObject
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(CmdObject));

        public CmdObject()
        {
            CommandParams = new List<object>();
        }

        public CmdObject(string command, params object[] parameters)
        {
            Command = command;
            CommandParams = new List<object>(parameters);
        }

        public string Command { get; set; }
        public int ID { get; set; }
        public List<object> CommandParams { get; set; }

        [XmlIgnore]
        public CmdResult Result { get; set; }

        /// <summary>
        /// Reads the frame at the start of data. When it cannot be read, the header that gave its
        /// length cannot be trusted either, so all the buffered data is thrown away and false is
        /// returned.
        /// </summary>
        public bool UnpackageData(MessageBuffer data)
        {
            try
            {
                int length = BitConverter.ToInt32(data.Read(0, MessageHeader.Size), 0);
                CmdObject read = (CmdObject)Serializer.Deserialize(new MemoryStream(data.Read(MessageHeader.Size, length)));
                Command = read.Command;
                ID = read.ID;
                CommandParams = read.CommandParams;
                return true;
            }
            catch (Exception)
            {
                data.Dispose();
                return false;
            }
        }

        public string ToCommandString()
        {
            return string.Format("{0}({1})", Command, string.Join(", ", CommandParams));
        }
    }
}
