using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;

namespace Common
{
    public static class Xsd
    {
        /// <summary>
        /// Check validity of XML against all XSD schemes
        /// </summary>
        /// <param name="xml">XML string</param>
        /// <param name="schemas">XSD schemas</param>
        /// <param name="resolver">XmlResolver used by XML Reader </param>
        /// <param name="severity">severity level in which to reject XML</param>
        public static void ValidateXsdSchemas(string xml, string[] schemas, XmlResolver resolver, XmlSeverityType severity = XmlSeverityType.Error)
        {
            // create new XmlReaderSettings class and enable XsdValidation
            var xs = new XmlReaderSettings()
            {
                // enable XSD validation
                ValidationType = ValidationType.Schema,
                
                // set resolver, this way we can assure that all import/includes are provided as dlls
                Schemas = { XmlResolver = resolver },

                // enable and set XsdValidationFlags 
                // NOTE: Setting up ProcessInlineSchema, ProcessSchemaLocation and ReportValidationWarnings is not obligatory, only best practice
                ValidationFlags =
                    XmlSchemaValidationFlags.ProcessInlineSchema |
                    XmlSchemaValidationFlags.ProcessSchemaLocation |
                    XmlSchemaValidationFlags.ReportValidationWarnings
            };

            // Any event at or below the given severity throws out of Read. Error sorts below
            // Warning, so the default rejects only errors, and Warning rejects both.
            xs.ValidationEventHandler += (sender, e) =>
            {
                if (e.Severity <= severity)
                {
                    throw e.Exception;
                }
            };

            foreach (var oneSchema in schemas)
            {
                // Each string is used as both the target namespace and the schema location. The
                // schema is loaded through the resolver set above, so that resolver must be in
                // place before this call.
                xs.Schemas.Add(oneSchema, oneSchema);
            }

            // Validation happens only while the reader advances. An exception thrown by the
            // handler propagates out of Read and ends the loop.
            using (var sr = new StringReader(xml))
            using (var xr = XmlReader.Create(sr, xs))
            {
                // we should do read loop at least once, because of lazy loading by XmlReader
                // note Read() method does not throw an exception for XSD validation errors
                while (xr.Read()) ;
            }
        }
    }
}
