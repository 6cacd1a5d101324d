// Part of the IDE stand-in (not Visual Studio): hands a plain object out as an interop interface.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace VisualStudio
{
    /// <summary>The type that a proxy is made for when a member declares only object.</summary>
    public interface IStandIn
    {
    }

    /// <summary>
    /// A call on the proxy goes to the member of the same name on the plain object (properties,
    /// events and indexers compile to get_X, set_X, add_X and remove_X methods), and a result of an
    /// interface type is handed out the same way.
    /// </summary>
    public class Dispatch : RealProxy, IRemotingTypeInfo
    {
        private readonly object _target;

        private Dispatch(object target, Type type) : base(type)
        {
            _target = target;
        }

        public static T As<T>(object target)
        {
            return (T)Wrap(target, typeof(T));
        }

        public static object Wrap(object target, Type type)
        {
            if (target == null || !target.GetType().Assembly.Equals(typeof(Dispatch).Assembly))
                return target;
            return new Dispatch(target, type.IsInterface ? type : typeof(IStandIn)).GetTransparentProxy();
        }

        /// <summary>The plain object behind a proxy, or the value itself.</summary>
        public static object Unwrap(object value)
        {
            var dispatch = value != null && RemotingServices.IsTransparentProxy(value)
                ? RemotingServices.GetRealProxy(value) as Dispatch : null;
            return dispatch != null ? dispatch._target : value;
        }

        public string TypeName { get; set; }

        public bool CanCastTo(Type fromType, object o)
        {
            return fromType.IsInterface || fromType.IsInstanceOfType(_target);
        }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            var method = (MethodInfo)call.MethodBase;
            var args = call.Args.Select(Unwrap).ToArray();
            var member = _target.GetType().GetMethods()
                .FirstOrDefault(m => m.Name == method.Name && m.GetParameters().Length == args.Length);
            if (member == null)
                return new ReturnMessage(new NotImplementedException(_target.GetType().Name + "." + method.Name), call);
            try
            {
                var result = Wrap(member.Invoke(_target, args), method.ReturnType);
                var parameters = method.GetParameters();
                for (var i = 0; i < args.Length; i++)
                {
                    if (parameters[i].ParameterType.IsByRef)
                        args[i] = Wrap(args[i], parameters[i].ParameterType.GetElementType());
                }
                return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
            }
            catch (TargetInvocationException e)
            {
                return new ReturnMessage(e.InnerException, call);
            }
        }
    }
}
