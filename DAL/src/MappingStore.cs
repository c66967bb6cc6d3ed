/*
 * Loads object-relational mapping XML into nested lookups. Each object.mapping element becomes a
 * MappingInfo keyed by "namespace.for", which holds CommandInfo entries keyed by their type
 * attribute. Each CommandInfo holds its command text and a dbMember-to-objMember parameter map.
 * The shared instance reads every file in App_Data\ORMappings once, while the public constructor
 * reads a single file so that Query can load one type's mapping per call.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;

namespace DAL
{
    public class MappingStore
    {
        /// <summary>
        /// Filled with Dictionary.Add, so a repeated namespace.for pair throws ArgumentException;
        /// in the shared instance this surfaces as a TypeInitializationException.
        /// </summary>
        private Dictionary<string, MappingInfo> __mappings = new Dictionary<string, MappingInfo>();

        private MappingStore()
        {
            string ormappingFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data\\ORMappings");
            DirectoryInfo dir = new DirectoryInfo(ormappingFolder);
            foreach (FileInfo file in dir.GetFiles())
            {
                XmlDocument xmlDoc = new XmlDocument();
                // A null resolver stops DTDs and external entities referenced by mapping files
                // from being fetched.
                xmlDoc.XmlResolver = null;
                xmlDoc.PreserveWhitespace = false;
                xmlDoc.Load(file.FullName);
                foreach (XmlNode node in xmlDoc.SelectNodes("//object.mappings/object.mapping"))
                {
                    string data = node.OuterXml;
                    MappingInfo mappingInfo = new MappingInfo(data);
                    __mappings.Add(string.Format("{0}.{1}", mappingInfo.Namespace, mappingInfo.For), mappingInfo);
                }
            }
        }

        //在这加个构造函数，则当前Mapping缓存中放的就只是个当前Mapping文件中的MapInfo了
        public MappingStore(string mappingFile)
        {
            string filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data\\ORMappings\\" + mappingFile);
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.PreserveWhitespace = false;
            xmlDoc.Load(filePath);
            foreach (XmlNode node in xmlDoc.SelectNodes("//object.mappings/object.mapping"))
            {
                string data = node.OuterXml;
                MappingInfo mappingInfo = new MappingInfo(data);
                __mappings.Add(string.Format("{0}.{1}", mappingInfo.Namespace, mappingInfo.For), mappingInfo);
            }
        }

        public static MappingStore TheInstance = new MappingStore();

        public MappingInfo GetMappingInfo(string typeName)
        {
            // Throws KeyNotFoundException for a type with no mapping. Callers pass
            // Type.ToString(), the full type name, which must equal namespace + "." + for.
            return __mappings[typeName];
        }
    }

    public class MappingInfo
    {
        private string __mappingFor = string.Empty;
        private string __namespace = string.Empty;

        public MappingInfo(string data)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(data);
            __mappingFor = xmlDoc.DocumentElement.Attributes["for"].Value;
            __namespace = xmlDoc.DocumentElement.Attributes["namespace"].Value;

            //添加command
            foreach (XmlNode node in xmlDoc.SelectNodes("//object.mapping/command"))
            {
                string commandXml = node.OuterXml;
                CommandInfo commandInfo = new CommandInfo(commandXml);
                // Keyed by the command's type attribute, which is the cmdName that callers look
                // up; a repeated type within one mapping throws ArgumentException.
                Commands.Add(commandInfo.CommandType, commandInfo);
            }
        }

        public string For { get { return __mappingFor; } }
        public string Namespace { get { return __namespace; } }
        public Dictionary<string, CommandInfo> Commands = new Dictionary<string, CommandInfo>();
    }

    public class CommandInfo
    {
        private string __commandType = string.Empty;
        private string __commandText = string.Empty;


        /// <summary>
        /// Expects a command element with a type attribute, a text element whose trimmed inner text
        /// becomes CommandText, and parameters/add children; a missing attribute throws
        /// NullReferenceException.
        /// </summary>
        public CommandInfo(string data)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(data);

            //加载type
            __commandType = xmlDoc.DocumentElement.Attributes["type"].Value;

            //加载text
            __commandText = xmlDoc.DocumentElement.SelectSingleNode("//text").InnerText.Trim();

            //加载Mapping
            foreach (XmlNode node in xmlDoc.SelectNodes("//parameters/add"))
            {
                string dbMember = node.Attributes["dbMember"].Value;
                string objMember = node.Attributes["objMember"].Value;
                // Maps a database-side name to a member name, for example dbMember "@Id" to
                // objMember "_id". ObjectStore compares the key with DbParameter names and Query
                // compares it with result column names, so it must match those exactly, including
                // case.
                ParamMappings.Add(dbMember, objMember);
            }
        }

        public string CommandType { get { return __commandType; } }
        public string CommandText { get { return __commandText; } }
        public Dictionary<string, string> ParamMappings = new Dictionary<string, string>();
    }
}
