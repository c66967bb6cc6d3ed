/*
 * Loads a mapping file from App_Code\ORMappings under the application base directory and indexes
 * its object.mapping entries by namespace-qualified type name. ObjectStore builds a new store on
 * each call, so the file is read every time.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;

namespace Research
{
    public class MappingStore
    {
        private Dictionary<string, MappingInfo> __mappings = new Dictionary<string, MappingInfo>();

        public MappingStore(string mappingFile)
        {
            string mappingFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"App_Code\ORMappings\" + mappingFile);
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.PreserveWhitespace = false;
            doc.Load(mappingFilePath);

            XmlNodeList nodes = doc.SelectNodes("//object.mappings/object.mapping");
            foreach (XmlNode node in nodes)
            {
                string ov = node.OuterXml;
                MappingInfo mi = new MappingInfo(ov);
                // Namespace "Shop" and for "Customer" give the key "Shop.Customer", which matches
                // the type full name that ObjectStore passes; a duplicate key throws.
                this.__mappings.Add(string.Format("{0}.{1}", mi.Namespace, mi.For), mi);
            }
        }

        public MappingInfo GetMappingInfo(string typeName)
        {
            return this.__mappings[typeName];
        }
    }
}
