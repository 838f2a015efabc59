using System.IO;
using System.Net.Security;
using System.Runtime.CompilerServices;

namespace Suite.Tests
{
	/// <summary>
	/// Mono takes two locks in opposite orders when the first X509Certificate2 of a process and its first
	/// SslStream are made at the same time on two threads, and both threads then wait forever. The tests run
	/// classes in parallel (a service loading its PFX while a client opens its SslStream), so the TLS
	/// provider is set up once before any test runs.
	/// </summary>
	static class MonoTlsInit
	{
		[ModuleInitializer]
		internal static void Init()
		{
			new SslStream(new MemoryStream()).Dispose();
		}
	}
}

namespace System.Runtime.CompilerServices
{
	[AttributeUsage(AttributeTargets.Method, Inherited = false)]
	sealed class ModuleInitializerAttribute : Attribute { }
}
