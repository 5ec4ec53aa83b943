// Stand-in for the game's database server, which can't be had here: documents kept in memory,
// seeded at the start from the JSON files of a folder (<guid>.json for a role, <TypeName>.json for
// a gameplay domain). Nothing is written back.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace ETModel
{
    public static class Database
    {
        private static Dictionary<string, string> s_Documents = new Dictionary<string, string>();
        private static Dictionary<string, Role> s_Roles = new Dictionary<string, Role>();
        private static Dictionary<string, object> s_Domains = new Dictionary<string, object>();

        public static void Load(string dir)
        {
            s_Documents = new Dictionary<string, string>();
            s_Roles = new Dictionary<string, Role>();
            s_Domains = new Dictionary<string, object>();
            if (string.IsNullOrEmpty(dir))
            {
                return;
            }

            foreach (string file in Directory.GetFiles(dir, "*.json"))
            {
                s_Documents[Path.GetFileNameWithoutExtension(file)] = File.ReadAllText(file);
            }
        }

        /// <summary>
        /// The stored role, or null when there is none.
        /// </summary>
        public static Role FindRole(string guid)
        {
            if (guid == null)
            {
                return null;
            }

            if (s_Roles.TryGetValue(guid, out Role role) || !s_Documents.TryGetValue(guid, out string text))
            {
                return role;
            }

            role = JsonConvert.DeserializeObject<Role>(text);
            role.Guid = guid;
            s_Roles[guid] = role.Bind();
            return role;
        }

        /// <summary>
        /// The stored role, or a new one at level 1.
        /// </summary>
        public static Role GetRole(string guid)
        {
            Role role = FindRole(guid);
            if (role == null)
            {
                role = new Role { Guid = guid, Name = guid }.Bind();
                s_Roles[guid] = role;
            }
            return role;
        }

        public static T GetDomain<T>() where T : new()
        {
            string name = typeof(T).Name;
            if (!s_Domains.TryGetValue(name, out object domain))
            {
                domain = s_Documents.TryGetValue(name, out string text) ? JsonConvert.DeserializeObject<T>(text) : new T();
                s_Domains[name] = domain;
            }
            return (T)domain;
        }
    }

    public class GameplayDomain
    {
        /// <summary>
        /// The stored gameplay domain, or a new one.
        /// </summary>
        public static async ETTask<T> Create<T>() where T : new()
        {
            return Database.GetDomain<T>();
        }
    }
}
