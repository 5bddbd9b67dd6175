/*
 * Saves models marked with DataContractAttribute to XML files, reads them back with
 * DataContractSerializer, and clears the contents of a directory. Saving and loading both first
 * check that the generic type T carries DataContractAttribute, and throw a plain Exception if it
 * does not. I/O and serializer failures are logged through Logger and then rethrown, so callers
 * still see the exception. SaveToXml gathers known types from the model's DataMember properties.
 * The LoadFromXml overload that takes known types lets a caller pass a matching set when reading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using System.IO;
using EZMetrology.Debugging;
using System.Reflection;

namespace PellaRen.Common.Managers
{
    public class FileManager
    {
        public FileManager()
        {

        }

        /// <summary>
        /// Writes model to path, creating the parent directory if the path names one;
        /// XmlWriter.Create replaces any existing file at path. The attribute check looks at the
        /// static type T, not the runtime type of model.
        /// </summary>
        public void SaveToXml<T>(T model, string path)
        {
            // Verify we can do this first.
            if (Attribute.GetCustomAttribute(typeof(T), typeof(DataContractAttribute)) == null)
            {
                throw new Exception("FileManager cannot save to xml an object that does not contain the DataContractAttribute.");
            }

            // Find any properties that require knownTypes.
            HashSet<Type> knownTypes = new HashSet<Type>();
            // Known types come from the runtime type of model and only from its public properties
            // marked DataMember. The declared property type is added, so a property typed as a
            // base class adds the base, not the type of its value. A null model fails here with
            // NullReferenceException.
            var properties = model.GetType().GetProperties().Where(p => Attribute.IsDefined(p, typeof(DataMemberAttribute)));
            foreach (var property in properties)
            {
                knownTypes.Add(property.PropertyType);
            }
            try
            {
                // A bare file name has no directory part, so nothing is created and the file lands
                // in the working directory.
                if (!string.IsNullOrEmpty(Path.GetDirectoryName(path))) Directory.CreateDirectory(Path.GetDirectoryName(path));
                using (XmlWriter w = XmlWriter.Create(path))
                {
                    DataContractSerializer dcs = new DataContractSerializer(typeof(T), knownTypes);
                    dcs.WriteObject(w, model);
                }
            }
            catch (IOException e) { Logger.Log(e.Message, LogType.Error, e); throw e; }
            catch (Exception e) { Logger.Log(e.Message, LogType.Error, e); throw e; }
        }

        /// <summary>
        /// Reads an instance of T from path with no extra known types; a missing file raises a
        /// plain Exception before any stream is opened.
        /// </summary>
        public T LoadFromXml<T>(string path)
        {
            
            // Verify we can do this first.
            if (Attribute.GetCustomAttribute(typeof(T), typeof(DataContractAttribute)) == null)
            {
                throw new Exception("FileManager cannot Load from xml an object that does not contain the DataContractAttribute.");
            }

            if (!File.Exists(path))
            {
                throw new Exception("Cannot load from a file that does not exist.");
            }

            T output;
            // Populate the data from the file.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                try
                {
                    DataContractSerializer dcs = new DataContractSerializer(typeof(T));
                    output = (T)dcs.ReadObject(fs);
                }
                
                catch (IOException e) { Logger.Log(e.Message, LogType.Error, e); throw e; }
                catch (Exception e) { Logger.Log(e.Message, LogType.Error, e); throw e; }
            }
            return output;
        }
        /// <summary>
        /// Same steps as the other overload, but hands knownTypes to the serializer so the listed
        /// types can be resolved while reading.
        /// </summary>
        public T LoadFromXml<T>(string path, IEnumerable<Type> knownTypes)
        {

            // Verify we can do this first.
            if (Attribute.GetCustomAttribute(typeof(T), typeof(DataContractAttribute)) == null)
            {
                throw new Exception("FileManager cannot Load from xml an object that does not contain the DataContractAttribute.");
            }

            if (!System.IO.File.Exists(path))
            {
                throw new Exception("Cannot load from a file that does not exist.");
            }

            T output;
            // Populate the data from the file.
            using (System.IO.FileStream fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                try
                {
                    DataContractSerializer dcs = new DataContractSerializer(typeof(T), knownTypes);
                    output = (T)dcs.ReadObject(fs);
                }

                catch (IOException e) { Logger.Log(e.Message, LogType.Error, e); throw e; }
                catch (Exception e) { Logger.Log(e.Message, LogType.Error, e); throw e; }
            }
            return output;
        }

        /// <summary>
        /// Deletes every file and every subdirectory, recursively, inside path while keeping path
        /// itself; a directory that does not exist is a silent no-op.
        /// </summary>
        public static void EmptyDirectory(string path)
        {
            if (!Directory.Exists(path))
            {

                return;
            }

            DirectoryInfo targetDir = new DirectoryInfo(path);

            foreach (FileInfo file in targetDir.GetFiles())
                file.Delete();
            foreach (DirectoryInfo dir in targetDir.GetDirectories())
                dir.Delete(true);
        }

    }
}
