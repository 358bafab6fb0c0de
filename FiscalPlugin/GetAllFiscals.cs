/*
 * Finds fiscal device implementations at run time. It scans the assemblies already loaded whose
 * full name starts with "Fiscals". It creates one instance of every concrete type assignable to
 * AbstractFiscal through Activator.CreateInstance and returns them sorted by fiscalType. If any
 * scanned assembly cannot have its types loaded, the loader messages are logged and an empty list
 * is returned instead of a partial one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace FiscalPlugin
{
    public static class GetAllFiscals
    {
        public static IEnumerable<AbstractFiscal> GetFiscals()
        {
            var typeToReflect = typeof(AbstractFiscal);
            // Only assemblies already loaded into the current domain are considered; nothing is
            // loaded from disk here.
            var loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
            
            //Fiscals - этим префиксом обозначаются все библиотеки, в которых
            //могут содержаться фискалы.
            IEnumerable<Assembly> assembliesToReflect = loadedAssemblies.Where(a => a.FullName?.StartsWith("Fiscals") ?? false) ?? new Assembly[] { };

            try
            {
                // ToList forces the whole query to run inside the try, so a
                // ReflectionTypeLoadException from GetTypes is caught here rather than later, when
                // the caller enumerates the result.
                return assembliesToReflect.SelectMany(s => s.GetTypes()).Where(
                    p => typeToReflect.IsAssignableFrom(p) && !p.IsInterface && !p.IsAbstract)
                    .Select(Activator.CreateInstance).OfType<AbstractFiscal>().Where(f => f != null).OrderBy(s => s?.fiscalType).ToList();
            }
            catch (ReflectionTypeLoadException ex)
            {
                var sb = new StringBuilder();
                foreach (Exception loaderException in ex.LoaderExceptions)
                {
                    if (loaderException == null) 
                        continue;

                    sb.AppendLine(loaderException.Message);
                    // The binding log is appended only when it is non-empty, so a plain
                    // missing-file message stays one line.
                    if (loaderException is System.IO.FileNotFoundException fileNotFoundException && !String.IsNullOrEmpty(fileNotFoundException.FusionLog))
                    {
                        sb.AppendLine("Fusion Log:");
                        sb.AppendLine(fileNotFoundException.FusionLog);
                    }

                    sb.AppendLine();
                }
                Logger.GetLogger().Error(sb.ToString());
            }
            return new List<AbstractFiscal>();
        }
    }
}
