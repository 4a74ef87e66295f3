using System;
using System.Collections.Specialized;
using System.IO;

namespace bellatra.HostedWebCore
{
    /// <summary>
    /// Some simple methods for dealing with configuration-
    /// allows one to take a template configuration with
    /// substitution parameters, and substitute them with
    /// NameValueCollection 
    /// </summary>
    public static class WorkerConfig
    {
        /// <summary>
        /// Given a set of input parameters and a string containing
        /// characters to be substituted (in the form {param}), run
        /// a find/replace and replace the templated variables
        /// with their actual values
        /// </summary>
        /// <param name="parameters">Parameter Name/Parameter Value. Should likely contain
        /// every Name/Value in Role Environment Configuration Settings for safety.</param>
        /// <param name="input">Input file in "{}" parameter format.</param>
        /// <returns>Configuration file with the input values substituted.</returns>
        public static string SubstituteParameters(NameValueCollection parameters, string input)
        {
            // Every occurrence of "{key}" is replaced, e.g. "{port}" with port = "80" becomes
            // "80". Placeholders without a matching key stay as they are.
            string output = input;
            foreach (string key in parameters.AllKeys)
            {
                // Keys are applied in AllKeys order, so a value that itself contains "{otherKey}"
                // is replaced again if that key comes later.
                output = output.Replace("{" + key + "}", parameters[key]);
            }
            return output;
        }

        /// <summary>
        /// Write out a configuration file based on a template file,
        /// with substitution parameters (in the form {param}) replaced
        /// with their actual values
        /// </summary>
        /// <param name="parameters">Parameter Name/Parameter Value collection</param>
        /// <param name="inPath">Input file full path</param>
        /// <param name="outPath">Parameterized output file path</param>
        public static void WriteConfigFile(NameValueCollection parameters, string inPath, string outPath)
        {
            // Reads the whole template and overwrites outPath completely.
            File.WriteAllText(outPath, SubstituteParameters(parameters, File.ReadAllText(inPath)));
        }

    }
}
