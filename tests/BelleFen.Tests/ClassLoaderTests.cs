using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BelleFen.Util.Dynamic;
using Xunit;

namespace BelleFen.Tests
{
	public abstract class PluginBase
	{
	}

	public class ClassLoaderTests
	{
		/// <summary>Writes an assembly holding public class Plugins.{name} : PluginBase.</summary>
		static void WritePlugin(string folder, string name)
		{
			var builder = new PersistedAssemblyBuilder(new AssemblyName(name), typeof(object).Assembly);
			var module = builder.DefineDynamicModule(name);
			var type = module.DefineType("Plugins." + name, TypeAttributes.Public | TypeAttributes.Class, typeof(PluginBase));
			type.DefineDefaultConstructor(MethodAttributes.Public);
			type.CreateType();
			builder.Save(Path.Combine(folder, name + ".dll"));
		}

		[Fact]
		public void FindsAndCreatesTheClassesOfABaseTypeInAFolder()
		{
			var folder = Directory.CreateTempSubdirectory().FullName;
			WritePlugin(folder, "GreeterPlugin");
			File.WriteAllBytes(Path.Combine(folder, "native.dll"), new byte[] { 0x7F, 0x45, 0x4C, 0x46, 1, 2, 3 });

			var plugins = CecilClassLoader.LoadDynamicClasses<PluginBase>(folder);

			Assert.Equal("Plugins.GreeterPlugin", Assert.Single(plugins).GetType().FullName);
		}
	}
}
