/*
 * Holds the root of model.json, the list of contexts, which is loaded from the current directory
 * and written back to the same file.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace roustabout.Groups.Model
{
    class DataModel
    {
        public List<Context> Contexts { get; private set; } = new List<Context>();

        public DataModel()
        {

        }
        [JsonIgnore]
        public string Location { get; private set; }

        /// <summary>
        /// Location is set only here, so Save works only on a model loaded this way; a missing file
        /// throws.
        /// </summary>
        internal static DataModel FromDir()
        {
            if (File.Exists("model.json"))
            {
                var model = JsonConvert.DeserializeObject<DataModel>(File.ReadAllText("model.json"));
                model.Location = Path.Combine(Directory.GetCurrentDirectory(), "model.json");
                return model;
            }
            throw new Exception("Model not found run Init()");
        }

        /// <summary>
        /// Writes indented JSON. Location is JsonIgnore, so it is never stored in the file.
        /// </summary>
        internal void Save()
        {
            File.WriteAllText(this.Location,JsonConvert.SerializeObject(this,Formatting.Indented));
        }

        internal void AddContext(Context context)
        {
            Contexts.Add(context);
        }
    }
}
