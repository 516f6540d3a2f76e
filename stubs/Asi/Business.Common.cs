// Stand-in for the host program's common business objects (namespace Asi.Business.Common): documents, groups,
// users' roles. Documents are kept in memory for the life of the process and found by path; group
// members and users' roles likewise.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Asi.Data;

namespace Asi.Business.Common
{
    public class Document
    {
        public Guid DocumentKey { get; set; } = Guid.NewGuid();
        public Guid DocumentVersionKey { get; set; } = Guid.NewGuid();
        /// <summary>Where the document is found; a copy has none until it is placed in a folder.</summary>
        public string Path { get; set; }
        public string Name { get; set; }
        public string DocumentTypeCode { get; set; }
        public string DocumentCode { get; set; }
        public bool IsSystem { get; set; }
        /// <summary>The document's content; for a query ("IQD") its definition as XML.</summary>
        public string Data { get; set; }
        /// <summary>Set when the query has been published as a group.</summary>
        public bool PublishedAsGroup { get; set; }

        public Document GetCopy()
        {
            var copy = (Document)MemberwiseClone();
            copy.DocumentKey = Guid.NewGuid();
            copy.DocumentVersionKey = Guid.NewGuid();
            copy.Path = null;
            return copy;
        }

        public void Commit(bool publish) => DocumentController.Save(this);

        public void Save() => DocumentController.Save(this);
    }

    public static class DocumentController
    {
        private static readonly List<Document> Documents = new List<Document>();

        /// <summary>Stores the document, in place of the one with its key or its path.</summary>
        public static void Save(Document document)
        {
            lock (Documents)
            {
                Documents.RemoveAll(d => d.DocumentKey == document.DocumentKey || (d.Path != null && string.Equals(d.Path, document.Path, StringComparison.OrdinalIgnoreCase)));
                Documents.Add(document);
            }
        }

        public static Document Document(string path) =>
            Document(d => d.Path != null && string.Equals(d.Path, path, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("Document not found: " + path);

        internal static Document Document(Func<Document, bool> match)
        {
            lock (Documents) return Documents.FirstOrDefault(match);
        }
    }

    public static class DocumentSystem
    {
        /// <summary>Stores a copy of the document, named <paramref name="name"/>, in the folder (a document) whose key is given.</summary>
        public static void CopyDocument(Guid documentKey, Guid folderKey, DataServer dataServer, string name)
        {
            var document = DocumentController.Document(d => d.DocumentKey == documentKey) ?? throw new ArgumentException("Document not found: " + documentKey);
            var folder = DocumentController.Document(d => d.DocumentKey == folderKey) ?? throw new ArgumentException("Folder not found: " + folderKey);
            var copy = document.GetCopy();
            copy.Name = name;
            copy.Path = folder.Path + "/" + name;
            DocumentController.Save(copy);
        }
    }

    public class Group
    {
        private readonly HashSet<Guid> _members = new HashSet<Guid>();
        private readonly List<Guid> _added = new List<Guid>();

        public void BeginEdit() { }

        public void AddGroupMember(Guid contactKey)
        {
            lock (_members) _added.Add(contactKey);
        }

        public void EndEdit() { }

        public void Commit()
        {
            lock (_members)
            {
                _members.UnionWith(_added);
                _added.Clear();
            }
        }
    }

    public static class GroupController
    {
        private static readonly ConcurrentDictionary<string, Group> Groups = new ConcurrentDictionary<string, Group>(StringComparer.OrdinalIgnoreCase);

        public static Group GroupByName(string name, BusinessContainer container) => Groups.GetOrAdd(name, n => new Group());
    }

    /// <summary>A user, seen through the roles it is in.</summary>
    public class User
    {
        private readonly Guid _userKey;
        private readonly List<Guid> _addedRoles = new List<Guid>();

        internal User(Guid userKey) { _userKey = userKey; }

        public void BeginEdit() { }

        public void AddToRole(Guid roleKey) => _addedRoles.Add(roleKey);

        public void EndEdit() { }

        public void Commit()
        {
            foreach (var roleKey in _addedRoles) UserRoleController.Store(_userKey, roleKey, true);
            _addedRoles.Clear();
        }

        public void Save() { }

        public void Execute() { }
    }

    public static class UserController
    {
        public static User User(Guid userKey) => new User(userKey);
    }

    public class Role
    {
        internal Role(Guid roleKey) { RoleKey = roleKey; }

        public Guid RoleKey { get; }

        public bool IsRoleMember(Guid userKey) => UserRoleController.Contains(userKey, RoleKey);
    }

    public static class RoleController
    {
        public static Role Role(Guid roleKey, BusinessContainer container) => new Role(roleKey);
    }

    /// <summary>A user's membership of a role.</summary>
    public class UserRole
    {
        private readonly UserRoleController _controller;

        internal UserRole(UserRoleController controller, Guid userKey, Guid roleKey) { _controller = controller; UserKey = userKey; RoleKey = roleKey; }

        internal Guid UserKey { get; }
        internal Guid RoleKey { get; }

        public void Delete() => _controller.Removed.Add(this);

        public void Commit() { }
    }

    /// <summary>Users' roles, kept in memory for the life of the process.</summary>
    public class UserRoleController
    {
        private static readonly HashSet<Tuple<Guid, Guid>> UserRoles = new HashSet<Tuple<Guid, Guid>>();
        private readonly List<Tuple<Guid, Guid>> _added = new List<Tuple<Guid, Guid>>();
        internal readonly List<UserRole> Removed = new List<UserRole>();

        internal static void Store(Guid userKey, Guid roleKey, bool member)
        {
            lock (UserRoles)
                if (member) UserRoles.Add(Tuple.Create(userKey, roleKey));
                else UserRoles.Remove(Tuple.Create(userKey, roleKey));
        }

        internal static bool Contains(Guid userKey, Guid roleKey)
        {
            lock (UserRoles) return UserRoles.Contains(Tuple.Create(userKey, roleKey));
        }

        public static UserRoleController NewUserRoleController(BusinessContainer container) => new UserRoleController();

        public UserRole this[Guid userKey, Guid roleKey] => Contains(userKey, roleKey) ? new UserRole(this, userKey, roleKey) : null;

        public void Add(Guid userKey, Guid roleKey) => _added.Add(Tuple.Create(userKey, roleKey));

        public void Commit()
        {
            foreach (var userRole in _added) Store(userRole.Item1, userRole.Item2, true);
            foreach (var userRole in Removed) Store(userRole.UserKey, userRole.RoleKey, false);
            _added.Clear();
            Removed.Clear();
        }
    }
}
