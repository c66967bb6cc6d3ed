/*
 * Generates, at ASP.NET build time, C# wrapper classes from an XML mapping file. GenerateCode
 * hands the file to _generateClasses, which reads it through OpenReader. For each object.mapping
 * element it adds a namespace and a static Store class, and for each command it adds a public
 * static method that forwards to ObjectStore of the mapped type with the fixed connection name
 * myDB. The finished compile unit goes back to the build's AssemblyBuilder, so the wrappers are
 * compiled with the site.
 */
using System;
using System.IO;
using System.Web.Compilation;
using System.CodeDom;
using System.Diagnostics;
using System.Xml;

namespace DAL
{
    /// <summary>
    /// Emits a static "&lt;for&gt;Store" class per mapping with one method per command type.
    /// </summary>
    public class MyBuildProvider : BuildProvider
    {

        /// <summary>
        /// 根据xml中的类型值生成dalcomponent里的静态生成的相应方法代码
        /// </summary>
        /// <param name="ab"></param>
        public override void GenerateCode(AssemblyBuilder ab)
        {
            string filename = VirtualPath;
            // The virtual path is only written to the trace listeners; the file's content is read
            // later through OpenReader.
            System.Diagnostics.Trace.WriteLine(filename);
            //实现动态生成code
            CodeCompileUnit thisUnit = _generateClasses(filename);

            // Registers the generated unit under this provider, so the emitted classes are
            // compiled into the build's assembly.
            ab.AddCodeCompileUnit(this, thisUnit);
        }

        private CodeCompileUnit _generateClasses(string filename)
        {
            CodeCompileUnit thisUnit = new CodeCompileUnit();

            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, Load does not fetch external DTDs or entities that the mapping
            // file references.
            xmlDoc.XmlResolver = null;
            xmlDoc.PreserveWhitespace = false;
            // Uses the first namespace and for attributes of each mapping, so one file may add
            // several namespaces.
            using (TextReader reader = OpenReader())
                xmlDoc.Load(reader);

            foreach (XmlNode node in xmlDoc.SelectNodes("//object.mappings/object.mapping"))
            {
                //添加namespace
                string data = node.OuterXml;
                // Each mapping is loaded again as its own document because the later
                // "//object.mapping/command" query searches from the root. On this document it
                // finds only this mapping's commands, not those of every mapping in the file.
                XmlDocument mappingXmlDoc = new XmlDocument();
                mappingXmlDoc.LoadXml(data);
                // If a mapping lacks the for or namespace attribute, the indexer returns null and
                // this line throws, which stops the build.
                string className = mappingXmlDoc.DocumentElement.Attributes["for"].Value;
                string cspaceName = mappingXmlDoc.DocumentElement.Attributes["namespace"].Value;
                CodeNamespace cspace = new CodeNamespace(cspaceName);
                thisUnit.Namespaces.Add(cspace);

                //添加import
                cspace.Imports.Add(new CodeNamespaceImport("System"));
                cspace.Imports.Add(new CodeNamespaceImport("DAL"));
                
                //添加类型
                CodeTypeDeclaration typeDeclaration = new CodeTypeDeclaration(className + "Store");
                // For example, for="EmployeeInfo" with namespace="Model" yields the class
                // Model.EmployeeInfoStore.
                cspace.Types.Add(typeDeclaration);

                foreach (XmlNode commandNode in mappingXmlDoc.SelectNodes("//object.mapping/command"))
                {
                    string commandData = commandNode.OuterXml;
                    XmlDocument commandXmlDoc = new XmlDocument();
                    commandXmlDoc.LoadXml(commandData);
                    // Reloading the command on its own means only its attributes are read; a
                    // command without a type attribute throws here.
                    string commandType = commandXmlDoc.DocumentElement.Attributes["type"].Value;
                    CodeMemberMethod method = new CodeMemberMethod();
                    // The command type becomes the method name, so it must be a valid identifier.
                    method.Name = commandType;
                    method.Attributes = MemberAttributes.Public | MemberAttributes.Static;

                    //根据command type执行相应的生成工作.
                    if (commandType.Trim().ToUpper() == "SELECT")
                    {
                        //添加方法的签名
                        method.ReturnType = new CodeTypeReference(className);
                        // Types given as strings are emitted verbatim into the generated source,
                        // here producing "params object[] keys".
                        method.Parameters.Add(new CodeParameterDeclarationExpression("params object[]", "keys"));//暂时按键查询

                        //添加方法的方法体
                        method.Statements.Add(new CodeMethodReturnStatement(
                            new CodeMethodInvokeExpression(
                                new CodeTypeReferenceExpression("ObjectStore<" + className + ">"),
                                method.Name,
                                new CodePrimitiveExpression("myDB"),//添加当前参数

                                new CodeVariableReferenceExpression("keys") //添加键效 通过CodePrimitiveExpression("keys")不可以
                            )
                        ));
                    }
                    else
                    {
                        //添加方法签名
                        method.Parameters.Add(new CodeParameterDeclarationExpression(className, "obj"));

                        //添加方法的方法体 调用的Store类型区分
                        method.Statements.Add(new CodeMethodInvokeExpression(
                                new CodeTypeReferenceExpression("ObjectStore<" + className + ">"),
                                method.Name,
                                new CodePrimitiveExpression("myDB"),

                                new CodeVariableReferenceExpression("obj")
                            )
                        );
                    }
                    // Two commands of the same type in one mapping produce two methods with
                    // identical signatures, and the generated class then fails to compile.
                    typeDeclaration.Members.Add(method);
                }
            }
            // One compile unit holds the namespaces of every mapping in the file; a file with no
            // object.mapping elements yields an empty unit.
            return thisUnit;
        }
    }
}
