/*
 * Replaces each operation's data contract serializer behaviour with one that adds that operation's
 * known types to every serializer it creates. The constructor gathers the types once, from the
 * description and from the method's attributes. The CreateSerializer overloads merge those types
 * with the ones WCF passes in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Xml;

namespace BrivaLin
{
    /// <summary>
    /// Mono's WCF ignores [ServiceKnownType] on operations: this serializer behaviour hands each
    /// operation's known types to the serializer it builds. Apply it to host and client before Open().
    /// </summary>
    public class KnownTypesSerializerBehavior : DataContractSerializerOperationBehavior
    {
        private readonly Type[] _knownTypes;

        public KnownTypesSerializerBehavior(OperationDescription operation) : base(operation)
        {
            // SyncMethod is used first and TaskMethod for task-only operations. With neither, only
            // the description's known types are used, and Distinct drops any type listed in both
            // sources.
            var method = operation.SyncMethod ?? operation.TaskMethod;
            _knownTypes = operation.KnownTypes
                .Concat(method?.GetCustomAttributes(typeof(ServiceKnownTypeAttribute), true).Cast<ServiceKnownTypeAttribute>()
                    .Select(x => x.Type).Where(x => x != null) ?? Enumerable.Empty<Type>())
                .Distinct().ToArray();
        }

        public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes) =>
            new DataContractSerializer(type, name, ns, knownTypes.Concat(_knownTypes).Distinct());

        public override XmlObjectSerializer CreateSerializer(Type type, XmlDictionaryString name, XmlDictionaryString ns, IList<Type> knownTypes) =>
            new DataContractSerializer(type, name, ns, knownTypes.Concat(_knownTypes).Distinct());

        public static void Apply(ContractDescription contract)
        {
            foreach (var operation in contract.Operations)
            {
                // Removing the found behaviour first leaves a single serializer behaviour per
                // operation. Because this class derives from the searched type, calling Apply
                // again replaces the earlier instance instead of stacking another.
                var old = operation.Behaviors.Find<DataContractSerializerOperationBehavior>();
                if (old != null) operation.Behaviors.Remove(old);
                operation.Behaviors.Add(new KnownTypesSerializerBehavior(operation));
            }
        }
    }
}
