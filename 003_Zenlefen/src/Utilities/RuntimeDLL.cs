/*
 * Describes one DLL by folder, file name, version, culture, public key and expected hash. It loads
 * the DLL either by full assembly name or straight from its path, then creates and caches an
 * instance of a type implementing a requested interface. NewFromFile checks the file's hash when
 * one is given, while the public constructor stores values without checking. Loading must happen
 * before BindToInterface, and neither loader replaces an already set LoadedAssembly.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Reflection;
using System.Collections.Generic;

namespace Zenlefen.Utilities
{
	[Serializable]
	public class RuntimeDLL
	{
		public string Filename;
		public string DLLPath;
		public string Version = "1.0.0.0";
		public string Culture = "";
		public byte[] CorrectHash;
		public int ID;
		public int Type;

		public byte[] PublicKey;

		public Assembly LoadedAssembly;

		public bool Loaded
		{
			get
			{
				if (this.LoadedAssembly == null)
					return false;
				return true;
			}
		}

		/// <summary>
		/// This maps each requested interface Type to the single instance created for it, so
		/// repeated binds share one object.
		/// </summary>
		Dictionary<Type, object> BoundClasses = new Dictionary<Type, object>();

		public static RuntimeDLL NewFromFile(string path, string filename, byte[] correctHash)
		{
			RuntimeDLL dll = new RuntimeDLL();
			dll.Filename = filename;
			dll.DLLPath = path;
			string filePath = path + "/" + filename;
			dll.CorrectHash = correctHash;
			// A null hash skips the check. Otherwise every byte must match, so a hash that differs
			// in one byte throws before the object is returned.
			if (correctHash != null && !dll.HashEquals(ZenlefenUtils.MD5FileHash(filePath)))
			{
				throw new InvalidDataException("Hash does not match for DLL " + filePath);
			}
			return dll;
		}

		public static RuntimeDLL GetDLLContainingInterface(Type interfaceType)
		{
			Assembly thisAssembly = Assembly.GetCallingAssembly();
			AssemblyName[] references = thisAssembly.GetReferencedAssemblies();
			return null;
		}

		public RuntimeDLL(int id, string path, string filename, byte[] correctHash, int type)
		{
			Filename = filename;
			DLLPath = path;
			CorrectHash = correctHash;
			ID = id;
			Type = type;
		}

		RuntimeDLL()
		{

		}

		private RuntimeDLL(Assembly alreadyLoadedAssembly)
		{
			// Both the name and the full path come from the first file in the assembly's manifest.
			Filename = Path.GetFileName(alreadyLoadedAssembly.GetFiles()[0].Name);
			DLLPath = Path.GetFullPath(alreadyLoadedAssembly.GetFiles()[0].Name);
			this.CorrectHash = null;
			ID = 0;
			Type = 0;
			AssemblyName name = alreadyLoadedAssembly.GetName();
			this.Version = name.Version.ToString();
			this.Culture = name.CultureInfo.ToString();
			this.PublicKey = name.GetPublicKey();
		}

		public AssemblyName AssemblyName
		{
			get
			{
				AssemblyName an = new AssemblyName();
				an.CodeBase = "file://" + DLLPath + "\\" + Filename;
				an.Name = Path.GetFileNameWithoutExtension(Filename);
				an.Version = new Version(Version);
				an.CultureInfo = new System.Globalization.CultureInfo(Culture);
				an.SetPublicKey(PublicKey);
				return an;
			}
		}

		public void StrongLoad()
		{
			if (LoadedAssembly == null)
			{
				// Binding uses the full name, so the version, culture and public key must match
				// the assembly that the runtime finds.
				LoadedAssembly = Assembly.Load(AssemblyName);
			}
		}

		public void StrongLoad(string versionString, string cultureString, byte[] publicKey)
		{
			Version = versionString;
			Culture = cultureString;
			PublicKey = publicKey;
			StrongLoad();
		}

		public void WeakLoad()
		{
			if (LoadedAssembly == null)
			{
				// LoadFrom takes the file path directly, so Version, Culture and PublicKey play no
				// part here.
				LoadedAssembly = Assembly.LoadFrom(DLLPath + "/" + Filename);
			}
		}

		public bool HashEquals(byte[] testHash)
		{
			// A null on either side or a length mismatch counts as unequal, so a DLL with no
			// CorrectHash never matches any hash.
			if (testHash == null || CorrectHash == null || testHash.Length != CorrectHash.Length)
			{
				return false;
			}
			for (int i = 0; i < testHash.Length; ++i)
			{
				if (testHash[i] != CorrectHash[i])
				{
					return false;
				}
			}
			return true;
		}

		public object BindToInterface(Type interfaceType)
		{
			if (LoadedAssembly == null)
			{
				throw new InvalidOperationException("Must load assembly before bind");
			}
			if (BoundClasses.ContainsKey(interfaceType))
			{
				return BoundClasses[interfaceType];
			}
			Type[] allTypes = LoadedAssembly.GetTypes();
			foreach (Type type in allTypes)
			{
				// The match is by simple name, so the first type in GetTypes order that implements
				// any interface with that name is created and cached.
				if (type.GetInterface(interfaceType.Name) != null)
				{
					object instanceOfType = Activator.CreateInstance(type);
					BoundClasses[interfaceType] = instanceOfType;
					return instanceOfType;
				}
			}
			throw new Exception("Cannot find " + interfaceType.Name + " in DLL " + Filename);
		}

	}

}
