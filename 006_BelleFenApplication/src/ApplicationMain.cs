using System;
using BelleFen.Application.Attributes;
using BelleFen.Logging;

namespace BelleFen.Application
{
    public static class ApplicationMain
    {
        /// <summary>
        /// Performs the standard startup functions for a Framework driven application.
        /// </summary>
        /// <typeparam name="T">Your customized Framework object.  To use other classes, use their static Main() methods.</typeparam>
        /// <param name="args">The args passed to this start method.</param>
        public static void Main<T>(string[] args)
            where T : ApplicationBase, new()
        {
            try
            {
                // The resolver is attached before the application type is created so that
                // assemblies it needs can already be found while it is instantiated.
                AssemblyResolver.Attach();

                using (T belleFen = Activator.CreateInstance<T>())
                {
                    // Begin 
                    belleFen.Start(args);
                }
            }
            catch (Exception ex)
            {
                // Walks the inner-exception chain and counts its depth, then rethrows so the
                // start-up failure is reported to the caller.
                int i = 0;
                Exception tmp = ex;
                while (tmp != null)
                {
                    tmp = tmp.InnerException;
                    i++;
                }
                throw;
            }
            finally
            {
                // Runs on success and failure alike, so the resolver never stays attached after
                // Main returns.
                AssemblyResolver.Detach();
            }
        }
    }
}
