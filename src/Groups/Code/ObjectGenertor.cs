/*
 * Generates C# source from the data model. DataModel.FromDir supplies the contexts, and each
 * context becomes both a directory and a namespace. Each object in a context becomes one public
 * class, built as a CodeDOM tree and written to its own file by the C# provider. Every model
 * property becomes a private backing field plus a public non-virtual property whose getter returns
 * the field and whose setter assigns it. Type names are resolved through the types table, so a
 * name missing from it throws KeyNotFoundException and stops the run; files written before that
 * point stay on disk.
 */
using Microsoft.CSharp;
using roustabout.Groups.Model;
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;

namespace roustabout.Groups.Code
{
    /// <summary>
    /// Writes one C# class per model object to {ContextName}/{ObjectName}.cs.
    /// </summary>
    class ObjectGenertor
    {
        /// <summary>
        /// Keys are the member names of PropertyTypes and are matched case-sensitively against each
        /// property's PropertyType string. Date and Timestamp both map to DateTime, and Geo is
        /// emitted as a plain string.
        /// </summary>
        private static readonly Dictionary<string, Type> types = new Dictionary<string, Type>
        {
            [nameof(PropertyTypes.Double)] = typeof(double),
            [nameof(PropertyTypes.String)] = typeof(string),
            [nameof(PropertyTypes.Binary)] = typeof(byte[]),
            [nameof(PropertyTypes.Guid)] = typeof(Guid),
            [nameof(PropertyTypes.Bool)] = typeof(bool),
            [nameof(PropertyTypes.Date)] = typeof(DateTime),
            [nameof(PropertyTypes.Timestamp)] = typeof(DateTime),
            [nameof(PropertyTypes.Int)] = typeof(int),
            [nameof(PropertyTypes.Long)] = typeof(long),
            [nameof(PropertyTypes.Geo)] = typeof(string),
        };

        internal void Process()
        {
            var model = DataModel.FromDir();
            var provider = new CSharpCodeProvider();
            foreach (var context in model.Contexts)
            {
                // The path is relative to the working directory. CreateDirectory does nothing when
                // the folder already exists, so a rerun overwrites the class files inside it.
                Directory.CreateDirectory(context.ContextName);
                foreach (var obj in context.Objects)
                {
                    var type = new CodeTypeDeclaration(obj.Name) { IsClass = true, TypeAttributes = System.Reflection.TypeAttributes.Public };
                    foreach (var prop in obj.Properties)
                    {
                        // A field backs each property so the output is plain C# without auto-properties.
                        var field = "_" + prop.PropertyName;
                        // For a property named Total, the field is _Total, and its type comes from
                        // the same lookup the property uses, so the two always agree.
                        type.Members.Add(new CodeMemberField(types[prop.PropertyType], field));
                        // Final makes the property non-virtual; with Public alone the C# generator
                        // would emit it as public virtual.
                        var property = new CodeMemberProperty { Name = prop.PropertyName, Type = new CodeTypeReference(types[prop.PropertyType]), Attributes = MemberAttributes.Public | MemberAttributes.Final };
                        var reference = new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), field);
                        property.GetStatements.Add(new CodeMethodReturnStatement(reference));
                        property.SetStatements.Add(new CodeAssignStatement(reference, new CodePropertySetValueReferenceExpression()));
                        type.Members.Add(property);
                    }
                    var ns = new CodeNamespace(context.ContextName);
                    ns.Types.Add(type);
                    var unit = new CodeCompileUnit();
                    unit.Namespaces.Add(ns);
                    var file = Path.Combine(context.ContextName, obj.Name + ".cs");
                    using (var writer = new StreamWriter(file))
                    {
                        // BracingStyle C puts each opening brace on a line of its own.
                        provider.GenerateCodeFromCompileUnit(unit, writer, new CodeGeneratorOptions { BracingStyle = "C" });
                    }
                    SuperConsole.Log("Wrote " + file);
                }
            }
        }
    }
}
