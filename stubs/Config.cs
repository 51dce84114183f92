// Stand-in for the platform SDK's app.config tools (Obrotro.Fma.Sdk.Utilities.Config): editing an
// exe's config file and merging a customised config into a new template.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Obrotro.Fma.Sdk.Utilities.Config
{
    /// <summary>
    /// Edits exePath + ".config"; nothing is written before <see cref="Save"/>.
    /// </summary>
    public class ConfigFileEditor
    {
        private readonly string _path;
        private readonly XDocument _document;

        public ConfigFileEditor(string exePath)
        {
            _path = exePath + ".config";
            _document = XDocument.Load(_path, LoadOptions.PreserveWhitespace);
        }

        /// <summary>
        /// Sets the port of each endpoint address of the named service.
        /// </summary>
        public void UpdateServiceEndpointAddressPortNumber(string serviceName, ushort port)
        {
            var endpoints = _document.Descendants("service")
                .Where(s => (string)s.Attribute("name") == serviceName)
                .Elements("endpoint");
            foreach (var address in endpoints.Select(e => e.Attribute("address")).Where(a => a != null && Uri.IsWellFormedUriString(a.Value, UriKind.Absolute)))
            {
                address.Value = new UriBuilder(address.Value) { Port = port }.Uri.AbsoluteUri;
            }
        }

        public void SetAppSetting(string key, string value)
        {
            var configuration = _document.Root;
            var appSettings = configuration.Element("appSettings");
            if (appSettings == null)
            {
                appSettings = new XElement("appSettings");
                configuration.AddFirst(appSettings);
            }

            var add = appSettings.Elements("add").FirstOrDefault(e => (string)e.Attribute("key") == key);
            if (add == null)
            {
                appSettings.Add(new XElement("add", new XAttribute("key", key), new XAttribute("value", value)));
            }
            else
            {
                add.SetAttributeValue("value", value);
            }
        }

        public void Save()
        {
            _document.Save(_path);
        }
    }

    /// <summary>
    /// Merges a customised config into a new template: the template's structure, with the
    /// customer's attribute values and text kept wherever both hold the element. Elements are
    /// matched by name and by their key, name or contract attribute.
    /// </summary>
    public static class ConfigUpgrade
    {
        private static readonly string[] IdentityAttributes = { "key", "name", "contract" };

        /// <param name="existing">The customer's config.</param>
        /// <param name="source">The new template.</param>
        /// <param name="deprecateElementNotPresentInSource">Comment out the customer's elements that the template lacks, instead of keeping them.</param>
        /// <param name="deprecateMultipleOccurrences">Comment out the customer's further copies of one template element, instead of keeping them.</param>
        /// <returns>The merged root element.</returns>
        public static XElement Upgrade(XDocument existing, XDocument source, bool deprecateElementNotPresentInSource, bool deprecateMultipleOccurrences)
        {
            return Merge(existing.Root, source.Root, deprecateElementNotPresentInSource, deprecateMultipleOccurrences);
        }

        private static XElement Merge(XElement existing, XElement source, bool deprecateMissing, bool deprecateMultiple)
        {
            var result = new XElement(source.Name, source.Attributes());
            foreach (var attribute in existing.Attributes())
            {
                result.SetAttributeValue(attribute.Name, attribute.Value);
            }

            if (!source.HasElements && !existing.HasElements)
            {
                if (!existing.IsEmpty)
                {
                    result.Value = existing.Value;
                }
                return result;
            }

            var unmatched = existing.Elements().ToList();
            foreach (var node in source.Nodes())
            {
                var template = node as XElement;
                if (template == null)
                {
                    // The template's comments are kept; its whitespace is left to the writer.
                    if (!(node is XText))
                    {
                        result.Add(node);
                    }
                    continue;
                }

                var matches = unmatched.Where(e => SameIdentity(e, template)).ToList();
                if (matches.Count == 0)
                {
                    result.Add(new XElement(template));
                    continue;
                }

                result.Add(Merge(matches[0], template, deprecateMissing, deprecateMultiple));
                unmatched.Remove(matches[0]);
                foreach (var extra in matches.Skip(1))
                {
                    unmatched.Remove(extra);
                    result.Add(deprecateMultiple ? Deprecated(extra) : (object)new XElement(extra));
                }
            }

            foreach (var extra in unmatched)
            {
                result.Add(deprecateMissing ? Deprecated(extra) : (object)new XElement(extra));
            }

            return result;
        }

        private static bool SameIdentity(XElement a, XElement b)
        {
            if (a.Name != b.Name)
            {
                return false;
            }

            var attribute = IdentityAttributes.FirstOrDefault(n => b.Attribute(n) != null);
            return attribute == null || (string)a.Attribute(attribute) == (string)b.Attribute(attribute);
        }

        private static XComment Deprecated(XElement element)
        {
            return new XComment(" Deprecated: " + element.ToString(SaveOptions.DisableFormatting).Replace("--", "- -") + " ");
        }
    }
}
