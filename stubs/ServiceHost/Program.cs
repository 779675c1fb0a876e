// Stand-in for the Windows service control manager: starts SignService as the SCM's start does.
using System.Reflection;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace ServiceHost;

public static class Program
{
    public static void Main() => CreateHostBuilder().Build().Run();

    /// <summary>
    /// SignService's host. WPF doesn't run here, so SignService's window and converter types can't be
    /// loaded: MVC is handed the types of SignService that load, to find its controllers among them.
    /// </summary>
    public static IHostBuilder CreateHostBuilder() =>
        SignService.Program.CreateHostBuilder().ConfigureServices(services =>
            services.AddControllers().ConfigureApplicationPartManager(manager =>
            {
                var part = manager.ApplicationParts.OfType<AssemblyPart>().Single(p => p.Assembly == typeof(SignService.Program).Assembly);
                manager.ApplicationParts[manager.ApplicationParts.IndexOf(part)] = new LoadableTypesPart(part.Assembly);
            }));

    private class LoadableTypesPart(Assembly assembly) : ApplicationPart, IApplicationPartTypeProvider
    {
        public override string Name => assembly.GetName().Name!;

        public IEnumerable<TypeInfo> Types
        {
            get
            {
                try { return assembly.DefinedTypes; }
                catch (ReflectionTypeLoadException e) { return e.Types.OfType<Type>().Select(t => t.GetTypeInfo()); }
            }
        }
    }
}
