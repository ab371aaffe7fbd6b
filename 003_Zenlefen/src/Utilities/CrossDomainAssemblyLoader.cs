/*
 * Loads an assembly by name into the domain that hosts this object and creates an instance of its
 * first type that implements a given interface. It derives from MarshalByRefObject, so callers in
 * another domain reach it through a proxy. Load must run before BindToInterface. Load also hooks a
 * resolve handler that retries failed names, adding the main program's folder as URL evidence for
 * some of them. The remoting lease is handed to a sponsor built with RemotingTimeoutSeconds.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Reflection;
using System.Runtime.Remoting.Lifetime;
using System.Security.Policy;

namespace Zenlefen.Utilities
{
	[Serializable]
	public class CrossDomainAssemblyLoader : MarshalByRefObject
	{
		AssemblyName _AssemblyName;

		public string CurrentAssemblyName
		{
			get
			{
				return _AssemblyName.ToString();
			}
		}

		public Assembly LoadedAssembly;

		int _ID;

		public int ID
		{
			get
			{
				return _ID;  
			}
		}

		object[] EvidenceForOurDirectory;

		public void Load(AssemblyName assemblyName, int assemblyID, string mainEXEAssemblyCodeBase)
		{
			// This keeps only the folder of the executable, so C:\App\Main.exe gives C:\App, which
			// becomes the Url evidence used by EventAssemblyResolve.
			string codeBase = Path.GetDirectoryName(mainEXEAssemblyCodeBase);
			Url codeBaseUrl = new Url(codeBase);
			this.EvidenceForOurDirectory = new object[1];
			EvidenceForOurDirectory[0] = codeBaseUrl;

			_ID = assemblyID;
			_AssemblyName = assemblyName;
			ResolveEventHandler handler = EventAssemblyResolve;
			AppDomain currentDomain = AppDomain.CurrentDomain;
			currentDomain.AssemblyResolve += handler;
			LoadedAssembly = currentDomain.Load(_AssemblyName);
		}

		public object BindToInterface(Type interfaceType)
		{
			if (LoadedAssembly == null)
			{
				throw new InvalidOperationException("Must load assembly before bind");
			}
			Type[] allTypes = LoadedAssembly.GetTypes();
			foreach (Type type in allTypes)
			{
				// The match is by simple interface name only, so the first type in GetTypes order
				// wins, and it needs a public parameterless constructor; unlike RuntimeDLL,
				// nothing is cached here.
				if (type.GetInterface(interfaceType.Name) != null)
				{
					object instanceOfType = Activator.CreateInstance(type);
					return instanceOfType;
				}
			}
			throw new Exception("Cannot find " + interfaceType.Name + " in DLL " + LoadedAssembly.FullName);
		}

		/// <summary>
		/// The flag is kept per thread, so a resolve running on one thread does not make a
		/// concurrent resolve on another thread return null.
		/// </summary>
		[ThreadStatic]
		static bool Resolving;

		private Assembly EventAssemblyResolve(object sender, ResolveEventArgs args)
		{
			// The load below raises this event again for the same name when it fails; that inner
			// call gives up, so the load throws instead of recursing.
			if (Resolving)
				return null;
			object[] evidence = null;
			// Only names containing "SyroRia" get URL evidence for the main program's folder; all
			// others load with empty evidence.
			if (args.Name.Contains("SyroRia"))
			{
				evidence = EvidenceForOurDirectory;
			}
			Resolving = true;
			try
			{
				Assembly dll = Assembly.Load(args.Name, new Evidence(evidence, null));
				return dll;
			}
			finally
			{
				Resolving = false;
			}
		}

		int RemotingTimeoutSeconds = 60;

		public override object InitializeLifetimeService()
		{
			ILease lease = (ILease)base.InitializeLifetimeService();
			// Lease settings can be changed only while the lease is in its Initial state, so the
			// sponsor is set up once, when the lease is first created.
			if (lease.CurrentState == LeaseState.Initial)
			{
				LeaseSponsor = RemotingLeaseSponsor.InitializeLifetimeService(ref lease, RemotingTimeoutSeconds);
			}
			return lease;
		}

		RemotingLeaseSponsor LeaseSponsor;

		/// <summary>
		/// This relies on InitializeLifetimeService having created the sponsor; before that,
		/// LeaseSponsor is null.
		/// </summary>
		public void MarkForDisposal()
		{
			LeaseSponsor.MarkForDisposal();
		}
	}
}
