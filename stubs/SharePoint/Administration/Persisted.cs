// Stand-in for SharePoint (assembly Microsoft.SharePoint): the configuration store. Persisted
// objects are kept in memory by the farm and found by id, or by name, parent and type, as
// SharePoint's configuration database finds them. Not SharePoint's own code; see the README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>Marks a field that is saved with its persisted object.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class PersistedAttribute : Attribute
    {
    }

    public enum SPObjectStatus
    {
        Online = 0,
        Disabled = 1,
        Offline = 2,
        Unprovisioning = 3,
        Provisioning = 4,
        Upgrading = 5
    }

    public class SPDuplicateObjectException : SPException
    {
        public SPDuplicateObjectException(string message) : base(message)
        {
        }
    }

    public class SPUncleanDatabaseException : SPException
    {
        public SPUncleanDatabaseException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// An object of the configuration store: saved by Update, removed by Delete, found by id or
    /// by name, parent and type.
    /// </summary>
    public class SPPersistedObject
    {
        private Guid id;
        private string name;
        private SPPersistedObject parent;
        private Hashtable properties = new Hashtable();
        private SPObjectStatus status = SPObjectStatus.Online;

        protected SPPersistedObject()
        {
            this.name = string.Empty;
        }

        protected SPPersistedObject(string name, SPPersistedObject parent) : this(name, parent, Guid.NewGuid())
        {
        }

        protected SPPersistedObject(string name, SPPersistedObject parent, Guid id)
        {
            this.name = name ?? string.Empty;
            this.parent = parent;
            this.id = id;
        }

        public Guid Id
        {
            get { return this.id; }
            set { this.id = value; }
        }

        public string Name
        {
            get { return this.name; }
            set { this.name = value ?? string.Empty; }
        }

        public virtual string DisplayName
        {
            get { return this.name; }
        }

        public virtual string TypeName
        {
            get { return this.GetType().FullName; }
        }

        public SPPersistedObject Parent
        {
            get { return this.parent; }
        }

        public virtual SPFarm Farm
        {
            get { return SPFarm.Local; }
        }

        public Hashtable Properties
        {
            get { return this.properties; }
        }

        public virtual SPObjectStatus Status
        {
            get { return this.status; }
            set { this.status = value; }
        }

        /// <summary>True while the object is saved in the store.</summary>
        internal bool IsStored
        {
            get { return SPFarm.Local.Store.ContainsKey(this.id); }
        }

        public virtual void Update()
        {
            this.Update(false);
        }

        /// <summary>
        /// Saves the object. A new object that has the name, parent and type of a saved one throws
        /// SPDuplicateObjectException, or with ensure takes the saved object's id and state.
        /// Saving another instance of a saved object (a clone) saves into the one the farm holds.
        /// </summary>
        public virtual void Update(bool ensure)
        {
            Dictionary<Guid, SPPersistedObject> store = SPFarm.Local.Store;
            lock (store)
            {
                if (this.id == Guid.Empty)
                {
                    this.id = Guid.NewGuid();
                }
                if (!store.ContainsKey(this.id))
                {
                    SPPersistedObject existing = store.Values.FirstOrDefault(o => o.GetType() == this.GetType() && SameParent(o.parent, this.parent)
                        && string.Equals(o.name, this.name, StringComparison.OrdinalIgnoreCase));
                    if (existing != null)
                    {
                        if (!ensure)
                        {
                            throw new SPDuplicateObjectException(string.Format("An object of the type {0} named \"{1}\" already exists under the parent {2}.",
                                this.GetType().FullName, this.name, this.parent == null ? "(none)" : this.parent.Name));
                        }
                        CopyFields(existing, this);
                    }
                }
                SPPersistedObject stored;
                if (store.TryGetValue(this.id, out stored) && stored != this && stored.GetType() == this.GetType())
                {
                    // A copy (Clone) is saved into the object already held, so every reference
                    // to it sees the saved state.
                    CopyFields(this, stored);
                    return;
                }
                store[this.id] = this;
            }
        }

        private static bool SameParent(SPPersistedObject a, SPPersistedObject b)
        {
            return (a == null ? Guid.Empty : a.id) == (b == null ? Guid.Empty : b.id);
        }

        private static void CopyFields(object from, object to)
        {
            for (Type t = from.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    f.SetValue(to, f.GetValue(from));
                }
            }
        }

        /// <summary>Removes the object and everything beneath it from the store.</summary>
        public virtual void Delete()
        {
            Dictionary<Guid, SPPersistedObject> store = SPFarm.Local.Store;
            List<SPPersistedObject> children;
            lock (store)
            {
                children = store.Values.Where(o => o.parent != null && o.parent.id == this.id).ToList();
            }
            foreach (SPPersistedObject child in children)
            {
                child.Delete();
            }
            lock (store)
            {
                store.Remove(this.id);
            }
        }

        public virtual void Provision()
        {
            this.Status = SPObjectStatus.Online;
            if (this.IsStored)
            {
                this.Update();
            }
        }

        public virtual void Unprovision()
        {
            this.Status = SPObjectStatus.Disabled;
            if (this.IsStored)
            {
                this.Update();
            }
        }

        public virtual void Unprovision(bool deleteData)
        {
            this.Unprovision();
        }

        /// <summary>The saved child of type T with this name, or null.</summary>
        public T GetChild<T>(string name) where T : SPPersistedObject
        {
            return this.Children<T>().FirstOrDefault(c => string.Equals(c.Name, name ?? string.Empty, StringComparison.OrdinalIgnoreCase));
        }

        public T GetChild<T>() where T : SPPersistedObject
        {
            return this.GetChild<T>(string.Empty);
        }

        internal List<T> Children<T>() where T : SPPersistedObject
        {
            Dictionary<Guid, SPPersistedObject> store = SPFarm.Local.Store;
            lock (store)
            {
                return store.Values.Where(o => o.parent != null && o.parent.id == this.id).OfType<T>().ToList();
            }
        }

        public virtual SPPersistedObject Clone()
        {
            SPPersistedObject copy = (SPPersistedObject)this.MemberwiseClone();
            copy.properties = (Hashtable)this.properties.Clone();
            return copy;
        }

        public override string ToString()
        {
            return this.DisplayName;
        }
    }

    /// <summary>A snapshot view of the saved objects of one kind beneath a parent.</summary>
    public class SPPersistedObjectCollection<T> : IEnumerable<T> where T : SPPersistedObject
    {
        private readonly Func<IEnumerable<T>> source;

        internal SPPersistedObjectCollection(Func<IEnumerable<T>> source)
        {
            this.source = source;
        }

        internal SPPersistedObjectCollection(SPPersistedObject parent) : this(() => parent.Children<T>())
        {
        }

        public int Count
        {
            get { return this.source().Count(); }
        }

        public T this[string name]
        {
            get { return this.GetValue<T>(name); }
        }

        public T this[Guid id]
        {
            get { return this.GetValue<T>(id); }
        }

        /// <summary>The object of type U with the default (empty) name.</summary>
        public U GetValue<U>() where U : SPPersistedObject
        {
            return this.GetValue<U>(string.Empty);
        }

        public U GetValue<U>(string name) where U : SPPersistedObject
        {
            return this.source().OfType<U>().FirstOrDefault(o => string.Equals(o.Name, name ?? string.Empty, StringComparison.OrdinalIgnoreCase));
        }

        public U GetValue<U>(Guid id) where U : SPPersistedObject
        {
            return this.source().OfType<U>().FirstOrDefault(o => o.Id == id);
        }

        /// <summary>Deletes the member with this id.</summary>
        public void Remove(Guid id)
        {
            T item = this.source().FirstOrDefault(o => o.Id == id);
            if (item != null)
            {
                item.Delete();
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return this.source().ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
