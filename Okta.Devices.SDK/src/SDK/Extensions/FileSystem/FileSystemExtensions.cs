using System;
using System.Collections.Generic;
using System.IO;

namespace Okta.Devices.SDK.SDK.Extensions.FileSystem
{
    /// <summary>
    /// Useful Environment extensions.
    /// </summary>
    public static class FileSystemExtensions
    {
        /// <summary>
        /// Environment variable replacement map.
        /// </summary>
        private static readonly IDictionary<string, string> EnvVariableCache = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// System standard environment variable names.
        /// </summary>
        private const string EnvSystemRoot = "SYSTEMROOT";
        /// <summary>
        /// These names are the keys of EnvVariableCache, which compares them case-insensitively, so
        /// differently cased lookups share one entry.
        /// </summary>
        private const string EnvUserProfile = "USERPROFILE";
        private const string EnvProgramFiles = "PROGRAMFILES";
        private const string EnvProgramFiles86 = "PROGRAMFILES(X86)";

        /// <summary>
        /// Special version of File.Exists that checks if the passed in path is a directory.
        /// </summary>
        /// <param name="path">File or Directory path.</param>
        /// <returns>True if path is a directory. False - it is a file. Null (nullable bool) if path is null.</returns>
        public static bool? PathIsDirectory(this string path)
        {
            // A null path yields null rather than false, so callers can tell "no path" apart from
            // "not a directory".
            if (path == null)
            {
                return null;
            }

            // Only an existing directory counts; a missing path reports false, the same as a file.
            return (Directory.Exists(path)) ? true : false;
        }

        /// <summary>
        /// Check if a given path is a local path.
        /// </summary>
        /// <param name="path">File or directory path.</param>
        /// <returns>True if path is a local path. False - it is a remote/share path.</returns>
        public static bool PathIsLocalAndInternal(this string path)
        {
            // Paths rooted at a slash, including UNC shares such as \\server\share, are treated as
            // not local before DriveInfo is consulted.
            if (path == null || path.StartsWith("/", StringComparison.OrdinalIgnoreCase) || path.StartsWith("\\", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string pathRoot = Path.GetPathRoot(path);
            // A relative path has no root, and DriveInfo cannot be built from an empty string, so
            // it is rejected here.
            if (string.IsNullOrEmpty(pathRoot))
            {
                return false;
            }

            DriveInfo driveInfo = new DriveInfo(pathRoot);
            // Only fixed drives count as local; removable, network and optical drives return
            // false.
            return (driveInfo.DriveType == DriveType.Fixed);
        }

        /// <summary>
        /// Look for a well known location in a path (%SYSTEMROOT, %USERPROFILE%, %PROGRAMFILES(X86), or %PROGRAMFILES)
        /// and if found replace with the environment variable.
        /// </summary>
        /// <param name="fullPath">The full path to check.</param>
        /// <returns>If pattern match, string with the environment variable.</returns>
        public static string ReplaceWellknownLocationsInPath(this string fullPath)
        {
            string path;
            // Order matters: SYSTEMROOT and USERPROFILE come first, and PROGRAMFILES(X86) is tried
            // before PROGRAMFILES, so the more specific variable wins whenever both values are
            // prefixes of the path.
            if (CanReplaceEnvVariable(fullPath, EnvSystemRoot, out path))
            {
                return path;
            }

            if (CanReplaceEnvVariable(fullPath, EnvUserProfile, out path))
            {
                return path;
            }

            if (CanReplaceEnvVariable(fullPath, EnvProgramFiles86, out path))
            {
                return path;
            }

            if (CanReplaceEnvVariable(fullPath, EnvProgramFiles, out path))
            {
                return path;
            }

            // With no match, or a null input, the path is returned unchanged.
            return fullPath;
        }

        /// <summary>
        /// Attempts to do the actual replacement and if successful create a formatted string.
        /// </summary>
        /// <param name="fullPath">The full path to be check.</param>
        /// <param name="variableName">The variable to check.</param>
        /// <param name="replacedPath">The relaced string, if a replacement exists.</param>
        /// <returns>True if the replacement was successful.</returns>
        private static bool CanReplaceEnvVariable(string fullPath, string variableName, out string replacedPath)
        {
            string path;
            // The value is read from the environment once per name and kept for the process
            // lifetime, so later changes to the variable are not seen. A missing variable is
            // cached as null.
            if (!EnvVariableCache.TryGetValue(variableName, out path))
            {
                path = Environment.GetEnvironmentVariable(variableName);
                // This check-then-add on a plain Dictionary is not synchronised across threads.
                EnvVariableCache.Add(variableName, path);
            }

            // The match is a plain case-insensitive prefix test with no separator check, so
            // "C:\Users\Bob" also matches a path such as "C:\Users\Bobby\x".
            if (fullPath == null || string.IsNullOrEmpty(path) || !fullPath.StartsWith(path, StringComparison.OrdinalIgnoreCase))
            {
                replacedPath = null;
                return false;
            }

            // For example, with USERPROFILE set to C:\Users\me, the path C:\Users\me\a.txt becomes
            // %USERPROFILE%\a.txt.
            replacedPath = "%" + variableName + "%" + fullPath.Substring(path.Length);
            return true;
        }
    }
}
