/*
 * Maps message key strings to handler types so that a caller can look up which handler class to
 * create for an incoming key. The static constructor fills the table once, before any member is
 * first used, with ten entries whose keys match their type names. GetHandler returns null for an
 * unknown key. RegisterHandler keeps the first type registered for a key.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;


namespace MessageHandlers
{
    public class HandlerIoC
    {
        /// <summary>
        /// Shared by every caller for the life of the process; entries are only ever added, never
        /// removed or replaced.
        /// </summary>
        private static readonly Dictionary<string, Type> HandlerSet;
        static HandlerIoC()
        {
            HandlerSet = new Dictionary<string, Type>();
            RegisterHandler("ServerNeedValidateAuthority", typeof(ServerNeedValidateAuthority));
            RegisterHandler("ServerValidateResult", typeof(ServerValidateResult));
            RegisterHandler("ServerXiaoRenShuIndex", typeof(ServerXiaoRenShuIndex));
            RegisterHandler("ServerXiaoRenShuPics", typeof(ServerXiaoRenShuPics));
            RegisterHandler("ServerXiaoRenShuSearchResult", typeof(ServerXiaoRenShuSearchResult));
            RegisterHandler("ServerSqlTimeOut", typeof(ServerSqlTimeOut));

            RegisterHandler("ServerComicIndex", typeof(ServerComicIndex));
            RegisterHandler("ServerComicBooks", typeof(ServerComicBooks));
            RegisterHandler("ServerComicPages", typeof(ServerComicPages));
            RegisterHandler("ServerComicSearchResult", typeof(ServerComicSearchResult));
        }

        /// <summary>
        /// Returns null rather than throwing when the key is absent; a null key still throws
        /// ArgumentNullException from ContainsKey.
        /// </summary>
        public static Type GetHandler(string aKey)
        {
            if (HandlerSet.ContainsKey(aKey))
            {
                return HandlerSet[aKey];
            }
            return null;
        }

        /// <summary>
        /// A duplicate key is ignored silently, so calling this again with an existing key cannot
        /// override the type registered here or in the static constructor.
        /// </summary>
        public static void RegisterHandler(string aKey, Type aHandlerType)
        {
            if (!HandlerSet.ContainsKey(aKey))
            {
                HandlerSet.Add(aKey, aHandlerType);
            }
        }
    }
}
