/*
 * Exposes the report builder to COM clients. Init must run first to create the provider; the Add
 * methods then fill it, and Report submits it and returns its status text. Events are declared
 * through ReporterEvents and no class interface is generated, so clients use the implemented
 * interfaces. Each registration member forwards its call to a new RegistrationServices instance.
 */
using System;

namespace BugReporter
{
    using System.Runtime.InteropServices;

    [ComSourceInterfaces(typeof(ReporterEvents))]
    [Guid("4A9AA284-178D-4646-B00B-CC5023A11D3D")]
    [ClassInterface(ClassInterfaceType.None)]
    public class Reporter : IReporter, IRegistrationServices
    {
        /// <summary>
        /// Null until Init runs. Every Add method and Report dereference it, so calling any of them
        /// first throws NullReferenceException.
        /// </summary>
        private FogBugz m_provider;
        public void Init(bool unattended)
        {
            // Each call replaces the provider and discards anything added before.
            m_provider = new FogBugz("http://bugtracker.example/fogbugz/api.asp", unattended);
        }

        #region IRegistrationServices Members

        public Guid GetManagedCategoryGuid()
        {
            RegistrationServices rs = new RegistrationServices();
            return rs.GetManagedCategoryGuid();
        }

        public string GetProgIdForType(Type type)
        {
            RegistrationServices rs = new RegistrationServices();
            return rs.GetProgIdForType(type);
        }

        public Type[] GetRegistrableTypesInAssembly(System.Reflection.Assembly assembly)
        {
            RegistrationServices rs = new RegistrationServices();
            return rs.GetRegistrableTypesInAssembly(assembly);
        }

        public bool RegisterAssembly(System.Reflection.Assembly assembly, AssemblyRegistrationFlags flags)
        {
            RegistrationServices rs = new RegistrationServices();
            return rs.RegisterAssembly(assembly, flags);
        }

        public void RegisterTypeForComClients(Type type, ref Guid g)
        {
            RegistrationServices rs = new RegistrationServices();
            rs.RegisterTypeForComClients(type, ref g);
        }

        public bool TypeRepresentsComType(Type type)
        {
            RegistrationServices rs = new RegistrationServices();
            return rs.TypeRepresentsComType(type);
        }

        public bool TypeRequiresRegistration(Type type)
        {
            RegistrationServices rs = new RegistrationServices();
            return rs.TypeRequiresRegistration(type);
        }

        public bool UnregisterAssembly(System.Reflection.Assembly assembly)
        {
            RegistrationServices rs = new RegistrationServices();
            return rs.UnregisterAssembly(assembly);
        }

        #endregion

        #region IReporter

        /// <summary>
        /// Calling Report again on the same provider resubmits, with the description and file
        /// sections appended a second time.
        /// </summary>
        public string Report()
        {
            return m_provider.Submit();
        }

        public void AddTitle(string title)
        {
            m_provider.Title = title;
        }

        public void AddError(string error)
        {
            m_provider.Error = error;
        }

        public void AddVersion(string version)
        {
            m_provider.Version = version;
        }

        public void AddMachine(string machine)
        {
            m_provider.Machine = machine;
        }

        /// <summary>
        /// Messages accumulate, one per line, in the order added.
        /// </summary>
        public void AddMessage(string message)
        {
            if (string.IsNullOrEmpty(m_provider.Message))
                m_provider.Message = message;
            else
                m_provider.Message += Environment.NewLine + message;
        }

        public void AddCallstack(string callstack)
        {
            m_provider.Callstack = callstack;
        }

        public void AddFile(string file)
        {
            m_provider.AddFile(file);
        }

        /// <summary>
        /// Only one screenshot is kept. A later call replaces the path.
        /// </summary>
        public void AddScreenShot(string file)
        {
            m_provider.ScreenShot = file;
        }
        #endregion
    }
}
