/*
 * Caches user names decoded from SID bytes, with keys compared through the ByteArrayComparer given
 * to the dictionary. A missing key is decoded by EaseFilterDriver.DecodeUserName, stored and
 * returned, and Clear forces decoding again.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using AFAgentServiceCommon.Classes;

namespace DalneVia.EaseFilter
{
    public class EaseFilterUserCache
    {
        private Dictionary<byte[], String> items;

        public EaseFilterUserCache()
        {
            items = new Dictionary<byte[], String>(new ByteArrayComparer());
        }

        public void Clear()
        {
            items.Clear();
        }

        public String GetUserName(Byte[] sid)
        {
            if (items.ContainsKey(sid) == false)
            {
                String s = EaseFilterDriver.DecodeUserName(sid);
                items.Add(sid, s);
                return s;
            }
            return items[sid];
        }
    }
}
