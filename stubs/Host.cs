// Stand-in for the host platform's context, resource and utility types that this plug-in calls.
// The real host (its ERP framework and product-data framework) is not here; these do the same
// plain work on this machine.
using System;
using System.Collections.Concurrent;
using Kingdee.BOS;

namespace Kingdee.BOS
{
    /// <summary>The signed-in user's context, as the host's sign-in stores it in the session.</summary>
    public class Context
    {
        public long UserId { get; set; }
        public string UserToken { get; set; }
    }

    public enum KDDbType
    {
        String
    }
}

namespace Kingdee.BOS.Resource
{
    public enum SubSystemType
    {
        BOS,
        PLM
    }

    public static class ResManager
    {
        /// <summary>Gives back the text it is handed: this stand-in holds no translations.</summary>
        public static string LoadKDString(string text, string id, SubSystemType subSystem, params object[] args)
        {
            return text;
        }
    }
}

namespace Kingdee.BOS.Util
{
    public static class ObjectUtils
    {
        public static bool IsNullOrEmptyOrWhiteSpace(object value)
        {
            return value == null || value is DBNull || string.IsNullOrWhiteSpace(value.ToString());
        }
    }
}

namespace Kingdee.K3.PLM.Common.Framework
{
    public static class SingletonBuilder<T> where T : new()
    {
        private static readonly Lazy<T> instance = new Lazy<T>(() => new T());

        public static T Instance
        {
            get { return instance.Value; }
        }
    }
}

namespace Kingdee.K3.PLM.Common.Core.BOSBridge
{
    /// <summary>Wraps the host's context for the product-data framework.</summary>
    public class PLMContext
    {
        public PLMContext(Context ctx)
        {
            BOSContext = ctx;
        }

        public Context BOSContext { get; private set; }

        public long UserId
        {
            get { return BOSContext.UserId; }
        }

        public string UserToken
        {
            get { return BOSContext.UserToken; }
        }

        /// <summary>The mobile sign-in is the only way in here: type 1.</summary>
        public int LoginType
        {
            get { return 1; }
        }
    }
}

namespace Kingdee.K3.PLM.Common.Core.Utility
{
    public static class PLMDateTime
    {
        public static DateTime GetNow(Kingdee.K3.PLM.Common.Core.BOSBridge.PLMContext ctx)
        {
            return DateTime.Now;
        }
    }

    public class AccessorToken
    {
        public Guid Key { get; set; }
        public long UserId { get; set; }
        public int Type { get; set; }
    }

    /// <summary>Hands out access tokens for the file warehouse and keeps them in memory.</summary>
    public class AccessorTokenCenter
    {
        public static readonly AccessorTokenCenter Instance = new AccessorTokenCenter();

        private readonly ConcurrentDictionary<Guid, AccessorToken> tokens = new ConcurrentDictionary<Guid, AccessorToken>();

        public AccessorToken Register(long userId, int type)
        {
            var token = new AccessorToken { Key = Guid.NewGuid(), UserId = userId, Type = type };
            tokens[token.Key] = token;
            return token;
        }
    }
}
