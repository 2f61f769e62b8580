/*
 * Finds where a store file lives, prepares it, and gathers the types its serializer must know.
 * InitStore gets a path from GetDatabasePath, which uses the GetApplicationStrings hook or a db
 * folder under the app directory, and may delete the existing file. When a Docker init directory
 * exists but the store file does not, it moves the store directory's contents aside and copies
 * that directory in. It then returns the path with the GetKnownTypes list. CleanUpStore is called
 * separately and expands a compressed store into a sibling .json file.
 */
using ALBELOR.Logging;
using ALBELOR.MQ;
using ALBELOR.Sys;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using static ALBELOR.ES.JSONFileStore;

namespace ALBELOR.ES
{
    public class StoreHelper
    {
        const string DockerInitPath = @"/docker-entrypoint-initdb.d";

        /// <summary>
        /// Optional hook that maps a file name to candidate full paths; if it is unset or returns
        /// null, the single default path is used.
        /// </summary>
        public static Func<string, IEnumerable<string>> GetApplicationStrings;

        static IEnumerable<string> GetDatabaseFilePaths(string name)
            => GetApplicationStrings?.Invoke(name) ?? [Path.Combine(Tools.AppDirectory, "db", name)];

        static string GetDatabasePath(string name)
        {
            bool fileExists(string path)
            {
                Log.Info($"checking database file path {path}");
                return File.Exists(path);
            }
            var dbPaths = GetDatabaseFilePaths(name);
            // The first existing candidate wins; if none exists, the first candidate is returned
            // so the file can be created there. An empty sequence from the hook makes First throw.
            return dbPaths.FirstOrDefault(fileExists) ?? dbPaths.First();
        }

        public static (string StorePath, Type[] KnownTypes) InitStore(string dbName, bool compressed = true, bool deleteExisting = false, IEnumerable<Type> types = null)
        {
            // For example, dbName "orders" with compressed true looks for "orders.dbz".
            var storePath = GetDatabasePath(dbName + (compressed ? ".dbz" : ".db"));
            if (deleteExisting && File.Exists(storePath))
            {
                File.Delete(storePath);
            }
            var storeDirectory = Path.GetDirectoryName(storePath);
            // Seeding runs only when the store file is missing, so an existing store is not
            // replaced; deleteExisting therefore forces a reseed whenever the Docker directory
            // exists.
            if (Directory.Exists(DockerInitPath) && !File.Exists(storePath))
            {
                Log.Info($"importing existing db from {DockerInitPath}");
                Directory.CreateDirectory(storeDirectory);
                var oldEntries = Directory.GetFileSystemEntries(storeDirectory);
                if (oldEntries.Length > 0)
                {
                    // Entries go into a uniquely named folder first, which is then renamed to
                    // "_old_data", so an earlier "_old_data" ends up nested inside the new one
                    // instead of clashing with it.
                    var backupDir = Path.Combine(storeDirectory, Guid.NewGuid().ToString());
                    Directory.CreateDirectory(backupDir);
                    foreach (var entry in oldEntries)
                    {
                        Directory.Move(entry, Path.Combine(backupDir, Path.GetFileName(entry)));
                    }
                    Directory.Move(backupDir, Path.Combine(storeDirectory, "_old_data"));
                }
                CopyDirectory(DockerInitPath, storeDirectory, true);
            }
            // GetCallingAssembly here refers to the caller of InitStore; passing the types on
            // keeps GetKnownTypes from scanning this assembly instead.
            var knownTypes = GetKnownTypes(types ?? Assembly.GetCallingAssembly().GetTypes());
            Log.Info($"write to store {storePath}");
            return (storePath, knownTypes);
        }

        public static Type[] GetKnownTypes(IEnumerable<Type> types = null)
        {
            var baseTypes = new Type[] { typeof(IEvent), typeof(ITransferObject), typeof(ProcessManager), typeof(StoreUpgrader) };
            // Keeps concrete classes and structs that derive from one of the four base types, or
            // that carry Serializable without being compiler-generated.
            Type[] knownTypes = [.. (types ?? Assembly.GetCallingAssembly().GetTypes())
                .Where(t => !t.IsAbstract && (t.IsClass || t.IsValueType) && (baseTypes.Any(t.IsAssignableTo) || IsSerializableType(t)))];
            // Adds the nullable form of each value type, so a struct Money also brings Money?.
            knownTypes = [.. knownTypes.Concat(knownTypes.Where(t => t.IsValueType).Select(t => typeof(Nullable<>).MakeGenericType(t)))];
            return knownTypes;
        }

        public static void CleanUpStore(bool compressed, string storePath)
        {
            if (compressed)
            {
                var jsonPath = Path.ChangeExtension(storePath, ".json");
                if (File.Exists(jsonPath))
                {
                    File.Delete(jsonPath);
                }
                Decompress(storePath, jsonPath);
                Log.Info($"decompressed to {jsonPath}");
            }
        }

        static void CopyDirectory(string sourceDir, string destinationDir, bool recursive)
        {
            var dir = new DirectoryInfo(sourceDir);

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException($"Source directory not found: {dir.FullName}");
            }

            var dirs = dir.GetDirectories();

            Directory.CreateDirectory(destinationDir);
            foreach (var file in dir.GetFiles())
            {
                var targetFilePath = Path.Combine(destinationDir, file.Name);
                // CopyTo does not overwrite, so a file already present in the target throws.
                file.CopyTo(targetFilePath);
            }

            if (recursive)
            {
                foreach (var subDir in dirs)
                {
                    var newDestinationDir = Path.Combine(destinationDir, subDir.Name);
                    CopyDirectory(subDir.FullName, newDestinationDir, true);
                }
            }
        }

        internal static bool IsSerializableType(Type t)
        {
            // Compiler-generated types such as closures can carry Serializable, so they are
            // excluded first.
            if (t.GetCustomAttribute<CompilerGeneratedAttribute>() != null)
            {
                return false;
            }
            return t.GetCustomAttribute<SerializableAttribute>() != null;
        }
    }
}
