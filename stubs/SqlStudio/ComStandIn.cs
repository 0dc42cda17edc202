// Stand-in for the COM objects of SSMS's automation model (EnvDTE, CommandBars): their interfaces
// have up to 120 members, so one transparent proxy answers just the members the add-in calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace Microsoft.SqlServer.Management.UI.VSIntegration
{
    public class ComStandIn : RealProxy, IRemotingTypeInfo, IEnumerable
    {
        private readonly Dictionary<string, Func<object[], object>> _handlers = new Dictionary<string, Func<object[], object>>();

        public ComStandIn(Type interfaceType) : base(interfaceType)
        {
        }

        /// <summary>Answers a member ("get_Caption" for a property), from its arguments.</summary>
        public void Add(string memberName, Func<object[], object> handler)
        {
            _handlers.Add(memberName, handler);
        }

        public string TypeName { get; set; }

        /// <summary>One object stands for all of a COM object's interfaces, e.g. DTE and DTE2.</summary>
        public bool CanCastTo(Type fromType, object o)
        {
            return fromType.IsInterface;
        }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            Func<object[], object> handler;
            if (!_handlers.TryGetValue(call.MethodName, out handler))
                return new ReturnMessage(new NotImplementedException(call.MethodName + " is not part of the stand-in"), call);
            object[] args = call.Args;
            try
            {
                object result = handler(args);
                return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
            }
            catch (Exception e)
            {
                return new ReturnMessage(e, call);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _handlers.Keys.GetEnumerator();
        }
    }
}
