// Stand-in for the company's Mistic database: a JSON file. The seed (setting Mistic:SeedFile) is copied
// on first use to the working file (setting Mistic:DataFile); paths are relative to the content root.
using System;
using System.IO;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;

namespace Braroro.Elvovia.TC.Libs.DataLayer.Mistic
{
    public class MisticDatabase
    {
        private static readonly object fileLock = new object();
        private readonly string dataFile;

        public MisticDatabase(IConfiguration configuration, IHostEnvironment environment)
        {
            this.dataFile = Path.GetFullPath(configuration["Mistic:DataFile"], environment.ContentRootPath);
            var seedFile = Path.GetFullPath(configuration["Mistic:SeedFile"], environment.ContentRootPath);
            lock (fileLock)
            {
                if (!File.Exists(this.dataFile))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(this.dataFile));
                    File.Copy(seedFile, this.dataFile);
                }
            }
        }

        public JObject Read()
        {
            lock (fileLock)
            {
                return JObject.Parse(File.ReadAllText(this.dataFile));
            }
        }

        /// <summary>
        /// Applies a change to the data and writes it back whole (replacing the file, so a reader never sees half of it).
        /// </summary>
        public T Update<T>(Func<JObject, T> change)
        {
            lock (fileLock)
            {
                var data = this.Read();
                var result = change(data);
                var temporaryFile = this.dataFile + ".tmp";
                File.WriteAllText(temporaryFile, data.ToString());
                File.Move(temporaryFile, this.dataFile, true);
                return result;
            }
        }
    }
}
