/*
 * Install, Commit and Rollback here only pass the same dictionary and this installer's Context to
 * each child installer in turn. The framework's Installer also raises its OnBefore and OnAfter
 * hooks from these methods and rejects a null dictionary.
 */
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;

namespace System.Configuration.Install
{
    /// <summary>
    /// Stand-in for the framework's Installer: Install, Commit and Rollback run the same
    /// step of each of its Installers in turn, as installutil drives only the top installer.
    /// </summary>
    public class Installer : Component
    {
        InstallerCollection installers;

        public InstallContext Context { get; set; }
        public Installer Parent { get; set; }
        public InstallerCollection Installers { get { return installers ?? (installers = new InstallerCollection(this)); } }

        public virtual void Install(IDictionary stateSaver) { Each(i => i.Install(stateSaver)); }
        public virtual void Commit(IDictionary savedState) { Each(i => i.Commit(savedState)); }
        public virtual void Rollback(IDictionary savedState) { Each(i => i.Rollback(savedState)); }

        // installutil calls these around the steps; no handlers are attached here.
        protected virtual void OnBeforeInstall(IDictionary savedState) { }
        protected virtual void OnAfterInstall(IDictionary savedState) { }
        protected virtual void OnCommitting(IDictionary savedState) { }
        protected virtual void OnCommitted(IDictionary savedState) { }
        protected virtual void OnBeforeRollback(IDictionary savedState) { }
        protected virtual void OnAfterRollback(IDictionary savedState) { }
        protected virtual void OnBeforeUninstall(IDictionary savedState) { }
        protected virtual void OnAfterUninstall(IDictionary savedState) { }

        void Each(Action<Installer> step)
        {
            foreach (Installer installer in Installers)
            {
                installer.Context = Context;
                step(installer);
            }
        }
    }

    public abstract class ComponentInstaller : Installer
    {
        public abstract void CopyFromComponent(IComponent component);
    }

    public class InstallerCollection : CollectionBase
    {
        readonly Installer owner;

        internal InstallerCollection(Installer owner) { this.owner = owner; }

        public int Add(Installer value) { return List.Add(value); }
        public void AddRange(Installer[] value) { foreach (Installer i in value) Add(i); }
        protected override void OnInsert(int index, object value) { ((Installer)value).Parent = owner; }
    }

    public class InstallContext
    {
        public StringDictionary Parameters { get; } = new StringDictionary();
    }
}
