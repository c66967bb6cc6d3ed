/*
 * Generates static store classes at ASP.NET build time from a mapping file. GenerateCode reads the
 * file at the provider's virtual path and hands the generated unit to the assembly builder.
 * _generateClasses turns each object.mapping into a namespace holding a class named after its for
 * attribute plus "Store". Each command in it becomes a public static method that forwards to
 * ObjectStore of the mapped type with the connection name "myDB". Select-type methods take key
 * values and return an object, and all other types take one object and return nothing.
 */
using System;
using System.CodeDom;
using System.IO;
using System.Web;
using System.Web.Compilation;
using System.Diagnostics;
using System.Xml;

namespace Research
{
    public class MyBuildProvider : BuildProvider
    {
        public override void GenerateCode(AssemblyBuilder ab)
        {
            string path = this.VirtualPath;
            Trace.WriteLine(path);


            CodeCompileUnit ccu = _generateClasses(path);
            ab.AddCodeCompileUnit(this, ccu);
        }

        private CodeCompileUnit _generateClasses(string filename)
        {
            CodeCompileUnit ccu = new CodeCompileUnit();

            XmlDocument doc = new XmlDocument();
            // With no resolver set, external DTDs and entities are not loaded.
            doc.XmlResolver = null;
            doc.PreserveWhitespace = false;
            using (TextReader reader = OpenReader())
                doc.Load(reader);

            // Generate Methods
            XmlNodeList mappings = doc.SelectNodes("//object.mappings/object.mapping");
            foreach (XmlNode mapping in mappings)
            {
                string ov = mapping.OuterXml;
                XmlDocument subDoc = new XmlDocument();
                subDoc.LoadXml(ov);
                string mappingFor = subDoc.DocumentElement.Attributes["for"].Value;
                string mappingNamespace = subDoc.DocumentElement.Attributes["namespace"].Value;

                // A separate CodeNamespace is added for every mapping, even when two mappings
                // share a namespace name.
                CodeNamespace ns = new CodeNamespace(mappingNamespace);
                ccu.Namespaces.Add(ns);
                ns.Imports.Add(new CodeNamespaceImport("System"));
                ns.Imports.Add(new CodeNamespaceImport("Research"));

                CodeTypeDeclaration storeClass = new CodeTypeDeclaration(mappingFor + "Store");
                ns.Types.Add(storeClass);

                XmlNodeList commands = subDoc.SelectNodes("//object.mapping/command");
                foreach (XmlNode command in commands)
                {
                    ov = command.OuterXml;
                    subDoc = new XmlDocument();
                    subDoc.LoadXml(ov);
                    string commandType = subDoc.DocumentElement.Attributes["type"].Value;


                    CodeMemberMethod m = new CodeMemberMethod();

                    // The method name and the ObjectStore member it calls are both the type
                    // attribute as written, so it must match an ObjectStore method such as Select,
                    // Insert, Update or Delete, with exact case.
                    m.Name = commandType;
                    m.Attributes = MemberAttributes.Static | MemberAttributes.Public;

                    // The test trims and ignores case, so " select " takes this branch, while the
                    // method name keeps the untrimmed text.
                    if (commandType.Trim().ToUpper() == "SELECT")
                    {
                        //function
                        m.ReturnType = new CodeTypeReference(mappingFor);
                        // For for="Customer" this emits roughly: public static Customer
                        // Select(params object[] keys) { return
                        // ObjectStore<Customer>.Select("myDB", keys); }.
                        m.Parameters.Add(new CodeParameterDeclarationExpression("params object[]", "keys"));
                        m.Statements.Add(new CodeMethodReturnStatement(
                                         new CodeMethodInvokeExpression
                                             (new CodeTypeReferenceExpression("ObjectStore<" + mappingFor + ">")
                                             , m.Name
                                             , new CodePrimitiveExpression("myDB")
                                             , new CodeVariableReferenceExpression("keys"))
                            ));
                    }
                    else
                    {
                        //procedure
                        m.Parameters.Add(new CodeParameterDeclarationExpression(mappingFor, "obj"));
                        // Any value the ObjectStore call returns, such as the elapsed-time string
                        // from Insert, is dropped because the generated method is void.
                        m.Statements.Add(
                             new CodeMethodInvokeExpression
                                 (new CodeTypeReferenceExpression("ObjectStore<" + mappingFor + ">")
                                 , m.Name
                                 , new CodePrimitiveExpression("myDB")
                                 , new CodeVariableReferenceExpression("obj"))
                            );
                    }

                    storeClass.Members.Add(m);
                }
            }
            // End of Methods

            return ccu;
        }
    }
}
