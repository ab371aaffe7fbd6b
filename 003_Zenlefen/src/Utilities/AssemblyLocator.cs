/*
 * Caches each assembly that loads into one application domain by its full name and returns it when
 * that domain asks to resolve the same name. Init must run first, because it creates the cache and
 * hooks both events; a null domain falls back to the current one.
 */
using System;
using System.Reflection;
using System.Collections.Generic;

namespace Zenlefen.Utilities
{
	public static class AssemblyLocator
	{
		static Dictionary<string, Assembly> _assemblies;
		static AppDomain _domain;

		public static void Init(AppDomain domain)
		{
			_domain = domain;
			if (_domain == null)
				_domain = AppDomain.CurrentDomain;

			_assemblies = new Dictionary<string, Assembly>();
			_domain.AssemblyLoad += new AssemblyLoadEventHandler(CurrentDomain_AssemblyLoad);
			_domain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
		}

		private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
		{
			Assembly assembly = null;
			// A name that was never recorded leaves assembly null, which tells the runtime this
			// handler cannot resolve it.
			_assemblies.TryGetValue(args.Name, out assembly);
			return assembly;
		}

		private static void CurrentDomain_AssemblyLoad(object sender, AssemblyLoadEventArgs args)
		{
			Assembly assembly = args.LoadedAssembly;
			_assemblies[assembly.FullName] = assembly;
		}
	}

}
