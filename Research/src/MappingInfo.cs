/*
 * Parses one object.mapping element into its for and namespace attributes, and turns each command
 * child into a CommandInfo. MappingStore builds one of these per mapping.
 */
using System.Xml;
using System.Collections.Generic;

namespace Research
{
    public class MappingInfo
    {
        private string __mappingFor = string.Empty;
        private string __namespace = string.Empty;

        public Dictionary<string, CommandInfo> Commands = new Dictionary<string, CommandInfo>();

        public MappingInfo(string data)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(data);

            this.__mappingFor = doc.DocumentElement.Attributes["for"].Value;
            this.__namespace = doc.DocumentElement.Attributes["namespace"].Value;

            XmlNodeList nodes = doc.SelectNodes("//object.mapping/command");
	        foreach (XmlNode node in nodes)
            {
                string ov = node.OuterXml;
                CommandInfo ci = new CommandInfo(ov);
                // Commands are keyed by their type attribute, which is the name ObjectStore looks
                // up, such as "Select" or the cmdName it is given; two commands with the same type
                // make Add throw.
                this.Commands.Add(ci.CommandType, ci);
            }

        }

        public string For
        {
            get { return this.__mappingFor; }
        }

        public string Namespace
        {
            get { return this.__namespace; }
        }
    }
}
