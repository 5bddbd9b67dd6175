// Stand-in for the EZMetrology framework's measurement header model (outside library, not available):
// a header is a list of named fields; the template file lists the fields a new header starts with.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace EZMetrology.MeasurementHeader.Model
{
    [DataContract(Namespace = "")]
    public class HeaderField
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Value { get; set; }
    }

    [DataContract(Namespace = "")]
    public class Template
    {
        public static readonly string FILEPATH_TEMPLATE = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "EZMetrology", "MeasurementHeader", "Template.xml");

        [DataMember]
        public List<HeaderField> Fields { get; set; } = new List<HeaderField>();

        // An empty stream reads as a template with no fields.
        public static Template Read(Stream stream)
        {
            if (stream.Length == 0) return new Template();
            stream.Position = 0;
            Template template = (Template)new DataContractSerializer(typeof(Template)).ReadObject(stream);
            template.Fields ??= new List<HeaderField>();
            return template;
        }

        public void Write(Stream stream)
        {
            stream.SetLength(0);
            new DataContractSerializer(typeof(Template)).WriteObject(stream, this);
        }

        // The template's fields in order, each with the header's value where it has one, then
        // the header's own fields the template does not name.
        public static Template Merge(Template template, Template header)
        {
            var merged = new Template();
            foreach (HeaderField field in template.Fields)
            {
                HeaderField own = header.Fields.FirstOrDefault(f => f.Name == field.Name);
                merged.Fields.Add(new HeaderField { Name = field.Name, Value = own?.Value ?? field.Value });
            }
            merged.Fields.AddRange(header.Fields.Where(f => template.Fields.All(t => t.Name != f.Name)));
            return merged;
        }
    }
}
