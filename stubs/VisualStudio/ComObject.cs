// Part of the stand-in for the Visual Studio IDE: plays one of the IDE's COM objects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace VisualStudio
{
    /// <summary>
    /// A transparent proxy that casts to each interface named by its full name (so the local
    /// [TypeIdentifier] copies of the extension match as well as the packaged ones, which Mono does
    /// not treat as equivalent) and calls the target's public method of the same name and arity.
    /// A dictionary target answers each property getter with the value under the property's name.
    /// </summary>
    public class ComObject : RealProxy, IRemotingTypeInfo
    {
        private readonly object target;
        private readonly string[] interfaceNames;

        private ComObject(object target, string[] interfaceNames) : base(typeof(MarshalByRefObject))
        {
            this.target = target;
            this.interfaceNames = interfaceNames;
        }

        public static object Wrap(object target, params string[] interfaceNames)
        {
            return new ComObject(target, interfaceNames).GetTransparentProxy();
        }

        public string TypeName
        {
            get { return target.GetType().FullName; }
            set { }
        }

        public bool CanCastTo(Type fromType, object o)
        {
            return interfaceNames.Contains(fromType.FullName) || fromType.IsInstanceOfType(target);
        }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            var args = call.Args;
            var values = target as IDictionary<string, object>;
            if (values != null && call.MethodName.StartsWith("get_") && args.Length == 0)
            {
                return new ReturnMessage(values[call.MethodName.Substring(4)], null, 0, call.LogicalCallContext, call);
            }
            var method = target.GetType().GetMethods().FirstOrDefault(m => m.Name == call.MethodName && m.GetParameters().Length == args.Length);
            if (method == null)
            {
                return new ReturnMessage(new NotImplementedException(target.GetType().Name + "." + call.MethodName), call);
            }
            try
            {
                var result = method.Invoke(target, args);
                return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
            }
            catch (TargetInvocationException ex)
            {
                return new ReturnMessage(ex.InnerException, call);
            }
        }
    }
}
