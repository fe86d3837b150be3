/*
 * Keeps process-wide static state for hosting managed code and runs registered cleanup handlers
 * when the domain unloads or the process exits. Init hooks assembly resolution, creates the lists
 * and builds typetable, and it must run before LogAssembly. SetUpPLEngine creates the engine
 * object by reflection. ModuleUninitializer is a singleton stack of handlers, guarded by one lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Security;
using System.Security.Policy;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Threading;


/// <summary>
/// Pairs an int type code with a managed Type and a translator code; Module1.BuildParamTypeMap
/// builds the list of these that becomes typetable.
/// </summary>
internal class ParamTypeMap {
    public int pldll_type;
    public Type managed_type;
    public int translator;
    
    public ParamTypeMap(int the_type, Type the_managed_type, int the_translator) {
        pldll_type = the_type;
        managed_type = the_managed_type;
        translator = the_translator;
    }
}

internal class PLCLRInstanceData {
    public static List<object> instances = null;
    public static List<ParamTypeMap> typetable = null;
    public static object plengine = null;
    public static object pllicense = null;
    public static List<Assembly> assemblies = null;
    public static string PLEngineClass = "Planimate.Engine.PLEngineCore";
    public static string PLLicenseClass = "IxveVik.PLLicense.PLLicense";

    public static void SetUpPLEngine() {
        // The type is looked up only in this assembly; if it is absent, GetType returns null and
        // CreateInstance throws ArgumentNullException.
        plengine = Activator.CreateInstance(typeof(PLCLRInstanceData).Assembly.GetType(PLEngineClass));
    }

    public static void Init() {
        AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(Module1.ResolveAssembly);
        instances = new List<object>();
        assemblies = new List<Assembly>();
        typetable = Module1.BuildParamTypeMap();
    }

    public static void LogAssembly(Assembly assembly) {
        // Each assembly is stored only once; the call throws NullReferenceException if Init has
        // not run.
        if (!assemblies.Contains(assembly)) {
            assemblies.Add(assembly);
        }
    }
}

namespace b {
class ModuleUninitializer : Stack {

    static object @lock = new object();

    internal static ModuleUninitializer _ModuleUninitializer;

    [SecuritySafeCritical]
    internal void AddHandler(EventHandler handler) {
        bool lockTaken = false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try {
            RuntimeHelpers.PrepareConstrainedRegions();
            Monitor.Enter(@lock, ref lockTaken);
			// Prepares the handler ahead of time so it can run inside the constrained region
			// during unload; lockTaken lets finally release only a lock it actually took.
			RuntimeHelpers.PrepareDelegate(handler);
			Push(handler);
		}
		finally {
			if(lockTaken)
				Monitor.Exit(@lock);
		}
	}

    [SecurityCritical]
    static ModuleUninitializer()
    {
		_ModuleUninitializer = new ModuleUninitializer();
    }

    [SecuritySafeCritical]
    ModuleUninitializer()
    {
		EventHandler handler = SingletonDomainUnload;
		AppDomain.CurrentDomain.DomainUnload += handler;
		AppDomain.CurrentDomain.ProcessExit += handler;
    }

    [PrePrepareMethod]
    [SecurityCritical]
    void SingletonDomainUnload(object source, EventArgs arguments) {
        bool lockTaken = false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try {
            RuntimeHelpers.PrepareConstrainedRegions();
            Monitor.Enter(@lock, ref lockTaken);

            // A Stack enumerates from the most recently pushed item, so handlers run in reverse
            // order of registration, and the held lock makes AddHandler from another thread wait.
            foreach(EventHandler handler in this)
                handler(source, arguments);
        }
        finally {
            if(lockTaken)
                Monitor.Exit(@lock);
        }
    }
}
}
