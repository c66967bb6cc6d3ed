/*
 * Parses one command element of an object mapping into its type attribute, the trimmed text of its
 * first text element, and a table from each parameters/add dbMember to its objMember. ObjectStore
 * uses that table to move values between object members and command parameters or result columns.
 */
using System.Collections.Generic;
using System.Xml;

namespace Research
{
    public class CommandInfo
    {
        private string __commandType = string.Empty;
        private string __commandText = string.Empty;

        public Dictionary<string, string> ParamMappings = new Dictionary<string, string>();
        
        public CommandInfo(string data)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(data);

            __commandType = doc.DocumentElement.Attributes["type"].Value;
            __commandText = doc.DocumentElement.SelectSingleNode("//text").InnerText.Trim();

            XmlNodeList nodes = doc.SelectNodes("//parameters/add");

            foreach (XmlNode node in nodes)
            {
                string dbMember = node.Attributes["dbMember"].Value;
                string objMember = node.Attributes["objMember"].Value;

                // Keys are the database-side names, and a repeated dbMember makes Add throw.
                ParamMappings.Add(dbMember, objMember);
            }
        }

        public string CommandType
        {
            get { return __commandType; }
        }
        public string CommandText
        {
            get { return __commandText; }
        }
    }
}
