/*
 * Finds a probe script class by attribute name in DLLs beside the program, gives it a DataContext
 * on the "ERP" connection, and returns the value of its Run. Logger prints warnings to standard
 * error, where tests look for them.
 */
using System;
using System.Configuration;
using System.Data.Common;
using System.Data.Linq;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Brironix.ERPAnalyser.Core
{
    public static class Utils
    {
        public static T RunProbeScript<T>(string name)
        {
            // Loads every DLL in the base directory that matches the pattern. First throws if no
            // type carries a matching attribute. The ?. makes types without the attribute compare
            // as null.
            var type = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "Brironix.ERPAnalyser.Probe.*.dll")
                .SelectMany(file => Assembly.LoadFrom(file).GetTypes())
                .First(t => t.GetCustomAttribute<ProbeScriptAttribute>()?.Name == name);
            // Both the provider and the connection string come from the "ERP" entry in the config
            // file.
            var erp = ConfigurationManager.ConnectionStrings["ERP"];
            // The connection is disposed when Run returns, so the script should finish its
            // database work inside Run.
            using (var connection = DbProviderFactories.GetFactory(erp.ProviderName).CreateConnection())
            {
                connection.ConnectionString = erp.ConnectionString;
                // The cast throws if the matched type does not derive from ProbeScript<T> for the
                // requested T.
                var script = (ProbeScript<T>)Activator.CreateInstance(type);
                script.Db = new DataContext(connection);
                return script.Run();
            }
        }
    }

    public static class Logger
    {
        /// <summary>
        /// Only the message is written, after "Warning: ". The exception argument is not printed.
        /// </summary>
        public static void LogWarning(string message, Exception e) =>
            Console.Error.WriteLine($"Warning: {message}");
    }
}
