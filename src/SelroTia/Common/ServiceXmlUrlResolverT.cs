/*
 * Finds the XML schema namespace and XSD text for the service whose type is T, using that
 * service's WSDL. The service name comes from creating a T instance on first use. The WSDL URL
 * comes from the data layer, and the WSDL and XSD texts are kept in the shared memory cache with
 * timeouts from configuration. GetXsdNamespaceForOperation follows binding, operation, port type
 * input, message part element and the namespace prefix on the definitions root.
 * GetXsdByAbsoluteUri walks the imports and includes, starting from the WSDL's inline schemas, and
 * returns the first schema whose namespace matches.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Resolvers;
using System.Xml.Schema;
using System.Xml.XPath;
using SelroTia.Configuration;
using SelroTia.Services;
using JetBrains.Annotations;
using Common;
using Dal.PostgreSQL;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;

namespace SelroTia
{
	/// <summary>
	/// Class to Resolve xsd urls in local cache
	/// </summary>
	[UsedImplicitly]
	public class ServiceXmlUrlResolver<T>: ServiceXmlUrlResolver where T: ServiceBase
	{
		/// <summary>
		/// Supplies the WSDL URL for a service name in GetServiceWsdl.
		/// </summary>
		private readonly IDal _dal;
		/// <summary>
		/// Holds the name of the service created from T, computed once on first access.
		/// </summary>
		private readonly Lazy<string> _serviceName;
		/// <summary>
		/// Binds the soap, wsdl and xsd prefixes that every XPath query in this class uses.
		/// </summary>
		private readonly XmlNamespaceManager _namespaceManager;

		/// <summary>
		/// Class to Resolve xsd urls in local cache
		/// </summary>
		public ServiceXmlUrlResolver(IDal dal, IMemoryCache cache, IServiceProvider serviceProvider, IOptions<CacheConfig> cacheConfig, IOptions<WsdlConfig> wsdlConfig) : base(cache, cacheConfig, wsdlConfig)
		{
			// These prefixes belong to the XPath expressions only, so a WSDL may use any prefixes
			// of its own for the same namespace URIs.
			_namespaceManager = new XmlNamespaceManager(new NameTable());
			_namespaceManager.AddNamespace("soap", @"http://schemas.xmlsoap.org/wsdl/soap/");
			_namespaceManager.AddNamespace("wsdl", @"http://schemas.xmlsoap.org/wsdl/");
			_namespaceManager.AddNamespace("xsd", @"http://www.w3.org/2001/XMLSchema");
			_dal = dal;

			// The instance is created only when the name is first needed. A null service gives a
			// null name, which GetServiceWsdl rejects with an ArgumentException.
			_serviceName = new Lazy<string>(() =>
			{
				var service = serviceProvider.CreateInstance<T>();
				return service?.Name;
			});
		}

		/// <summary>
		/// Get XSD namespace for given operation
		/// </summary>
		/// <exception cref="ArgumentException"></exception>
		/// <exception cref="XmlSchemaException"></exception>
		public override string GetXsdNamespaceForOperation(string soapAction)
		{
			// Used only in error messages; the call below reads the same cached value.
			var serviceName = _serviceName.Value;

			// getting wsdl
			var (serviceWsdlUrl, serviceWsdlContent) = GetServiceWsdl(_serviceName.Value);

			var xWsdl = XDocument.Parse(serviceWsdlContent);
			// XPath string() returns an empty string when the attribute is absent, hence the empty
			// check. With several ports, only the first port's binding is used.
			var serviceBinding = xWsdl.XPathEvaluate("string(/wsdl:definitions/wsdl:service/wsdl:port/@binding)", _namespaceManager) as string;
			if (string.IsNullOrEmpty(serviceBinding))
			{
				throw new ArgumentException($"Service binding not found in wsdl {serviceWsdlUrl}", nameof(serviceName));
			}

			// The binding is a qualified name such as "tns:MyBinding"; stripping up to the last
			// colon leaves "MyBinding", matching the binding's name attribute.
			var serviceBindingName = RemoveNamespace(serviceBinding);
			// soapAction is inserted verbatim inside double quotes. The query climbs from the
			// matching soap:operation to its wsdl:operation to read the operation name.
			var portOperation =
				xWsdl.XPathEvaluate(
					$"string(/wsdl:definitions/wsdl:binding[@name=\"{serviceBindingName}\"]/wsdl:operation/soap:operation[@soapAction=\"{soapAction}\"]/ancestor::wsdl:operation/@name)",
					_namespaceManager) as string;

			if (string.IsNullOrEmpty(portOperation))
			{
				throw new ArgumentException($"{soapAction} soap action not found in wsdl {serviceWsdlUrl} for service {serviceName}", nameof(serviceName));
			}

			// Input message
			var inputMessage =
				xWsdl.XPathEvaluate(
					$"string(/wsdl:definitions/wsdl:portType/wsdl:operation[@name=\"{portOperation}\"]/wsdl:input/@message)",
					_namespaceManager) as string;

			// Reached when the port type has no operation of that name or the operation lacks an
			// input message.
			if (string.IsNullOrEmpty(inputMessage))
			{
				throw new XmlSchemaException($"Input message type not found for wsdl operation {portOperation} in wsdl {serviceWsdlUrl} for service {serviceName}");
			}

			var inputMessageName = RemoveNamespace(inputMessage);

			var inputElement =
				xWsdl.XPathEvaluate($"string(/wsdl:definitions/wsdl:message[@name=\"{inputMessageName}\"]/wsdl:part/@element)", _namespaceManager) as string;

			if (string.IsNullOrEmpty(inputElement))
			{
				throw new XmlSchemaException($"Element for input message {inputMessageName} not found for wsdl operation {portOperation} in wsdl {serviceWsdlUrl} for service {serviceName}");
			}

			// For "xsd-schema:computerSystem", elementNamespace becomes "xsd-schema" and the local
			// name "computerSystem" is returned.
			var x = RemoveNamespace(inputElement, out var elementNamespace); // xsd-schema:computerSystem

			var defenitionsElement =
				xWsdl.XPathSelectElement("/wsdl:definitions", _namespaceManager);
			// Finds the attribute on the definitions root whose local name equals the prefix, i.e.
			// its xmlns:prefix declaration, and takes that declaration's URI.
			var elementNamespaceValue = defenitionsElement.Attributes()
				.FirstOrDefault(a => a.Name.LocalName == elementNamespace)
				?.Value;

			if (string.IsNullOrEmpty(elementNamespaceValue))
			{
				throw new XmlSchemaException($"Namespace {elementNamespace} for wsdl operation {portOperation} in wsdl {serviceWsdlUrl} for service {serviceName}");
			}

			return elementNamespaceValue;
		}

		/// <summary>
		/// Returns the WSDL URL together with its text. Callers deconstruct the tuple and use the
		/// URL in messages.
		/// </summary>
		private Tuple<string, string> GetServiceWsdl(string serviceName)
		{
			if (serviceName == null)
				throw new ArgumentException(nameof(serviceName));
			var serviceWsdlUrl = _dal.GetServiceWsdlUrl(serviceName);
			if (string.IsNullOrEmpty(serviceWsdlUrl))
				throw new ArgumentException($"Wsdl is not set for service {serviceName}");

			// Keyed by URL plus ".Wsdl", so services sharing a URL share one download until the
			// entry expires.
			var wsdlContent = Cache.GetOrCreate($"{serviceWsdlUrl}.Wsdl", entry =>
			{
				entry.AbsoluteExpirationRelativeToNow = CacheConfig.Value.WsdlCacheTimeout;
				return DownloadFile(serviceWsdlUrl);
			});

			return Tuple.Create(serviceWsdlUrl, wsdlContent);
		}

		/// <summary>
		/// Ищет все импорты и включения в XSD со схем
		/// </summary>
		private IEnumerable<(string importNamespace, string importSchemaLocation)> EnumarateXsdImportsAndIncludes(IEnumerable<XElement> xsdSchemas) =>
			xsdSchemas
				.SelectMany(xsdSchema => xsdSchema.XPathSelectElements("xsd:import", _namespaceManager)
					.Select(import => Tuple.Create(import.Attribute("namespace"), import.Attribute("schemaLocation")))
					.Concat(xsdSchema.XPathSelectElements("xsd:include", _namespaceManager)
						// path is absolute relative to parent xsd's path
						.Select(include => Tuple.Create(include.Parent?.Attribute("targetNamespace"), include.Attribute("schemaLocation")))))
				.Select(import => (import.Item1?.Value, import.Item2?.Value));

		/// <summary>
		/// AbsoluteNamespace is the namespace the schema declares or imports. RelativeNamespace is
		/// a location-style key built from parent schema locations for relative references. Url is
		/// where the text is downloaded.
		/// </summary>
		private class XsdInfo
		{
			public readonly string AbsoluteNamespace;
			public readonly string RelativeNamespace;
			public readonly string Url;

			public XsdInfo(string absoluteNamespace, string relativeNamespace, string url)
			{
				Url = url;
				AbsoluteNamespace = absoluteNamespace;
				RelativeNamespace = relativeNamespace;
			}
		}

		/// <summary>
		/// Функция рекурсивно спускается по XSD-схеме и возвращает все встреченные xsdImport'ы
		/// В случаях когда тип передан не абсолютным путем, дополняет его текущим контекстом и восстанавливает таким образом абсолютный путь
		/// </summary>
		private IEnumerable<XsdInfo> ExtractAllImportedXsds(string currentUrl, string currentScemaLocation, IEnumerable<XElement> xsdSchemas)
		{
			// Relative schemaLocation values are combined with the parent of the current URL and
			// of the current schema location.
			var currentParentUrl = GetParentUriString(currentUrl);
			var currentParentScemaLocation = GetParentUriString(currentScemaLocation);

			foreach (var (importNamespace, importSchemaLocation) in EnumarateXsdImportsAndIncludes(xsdSchemas))
			{
				// An absolute schemaLocation is used as given, and its namespace serves as both
				// namespace keys.
				bool isAbsolute = Uri.TryCreate(importSchemaLocation, UriKind.Absolute, out var _);

				yield return new XsdInfo(
					importNamespace,
					isAbsolute ? importNamespace : UrlCombine(currentParentScemaLocation, importSchemaLocation),
					isAbsolute ? importSchemaLocation : UrlCombine(currentParentUrl, importSchemaLocation));
			}
		}

		private IEnumerable<Tuple<XsdInfo, string>> EnumerateXsdsInWsdl(string serviceName)
		{
			var (serviceWsdlUrl, serviceWsdlContent) = GetServiceWsdl(serviceName);

			// Получаем значение targetnamespace из wsdl-файла
			var xWsdl = XDocument.Parse(serviceWsdlContent);
			var targetNamespace = xWsdl.XPathEvaluate("string(/wsdl:definitions/@targetNamespace)", _namespaceManager) as string;
			if (string.IsNullOrEmpty(targetNamespace))
			{
				throw new XmlSchemaException($"Target namespace not set in wsdl in wsdl {serviceWsdlUrl} for service {serviceName}");
			}

			// Inline WSDL schemas seed the queue. Their relative key is replaced by the absolute
			// namespace, so a lookup by the imported namespace matches these first-level schemas.
			var xsdQueue = new ConcurrentQueue<XsdInfo>(
				ExtractAllImportedXsds(serviceWsdlUrl, targetNamespace,
					xWsdl.XPathSelectElements("/wsdl:definitions/wsdl:types/xsd:schema", _namespaceManager))
				.Select(schema => new XsdInfo(schema.AbsoluteNamespace, schema.AbsoluteNamespace, schema.Url))
			);
			// Tracks every (Url, RelativeNamespace) pair ever queued, so schemas importing each
			// other cannot cause endless downloads.
			var queued = new HashSet<(string, string)>(xsdQueue.Select(xsd => (xsd.Url, xsd.RelativeNamespace)));

			while (!xsdQueue.IsEmpty)
			{
				// Dequeuing can enqueue nested imports, and the inner loop keeps draining until
				// nothing is left.
				while (xsdQueue.TryDequeue(out var import))
				{
					var importContent = Cache.GetOrCreate($"{import.Url}.Xsd", entry =>
					{
						entry.AbsoluteExpirationRelativeToNow = CacheConfig.Value.XsdCacheTimeout;
						return DownloadFile(import.Url);
					});

					// Yielding before parsing means a caller that stops at the first match never
					// downloads or parses the rest.
					yield return Tuple.Create(import, importContent);

					var xsdImport = XDocument.Parse(importContent);

					var nestedSchemas = xsdImport.XPathSelectElements("/xsd:schema", _namespaceManager);
					// Nested references resolve against this schema's URL and relative key, not
					// the WSDL's.
					foreach (var nestedSchema in ExtractAllImportedXsds(import.Url, import.RelativeNamespace, nestedSchemas))
					{
						if (queued.Add((nestedSchema.Url, nestedSchema.RelativeNamespace)))
							xsdQueue.Enqueue(nestedSchema);
					}
				}
			}
		}


		private static string RemoveNamespace(string urlWithNamespace, out string @namespace)
		{
			// Every part is optional, so the pattern matches any string. "tns:Foo" gives "tns" and
			// "Foo", "Foo" gives "" and "Foo", and "a:b:c" splits at the first colon.
			var match = Regex.Match(urlWithNamespace, @"((.*?):|)(.*)");
			if (!match.Success)
			{
				throw new ArgumentException(nameof(urlWithNamespace));
			}

			@namespace = match.Groups[2].Value;
			return match.Groups[3].Value;
		}

		private static string RemoveNamespace(string urlWithNamespace)
		{
			// Greedy, so everything up to the last colon goes: "a:b:c" becomes "c", unlike the
			// other overload.
			return Regex.Replace(urlWithNamespace, @"(.*):", "");
		}

		protected override string GetXsdByAbsoluteUri(Uri absoluteUri)
		{
			var absoluteUrl = absoluteUri.ToString();

			// Uri.Equals parses a string argument as a Uri before comparing. Each call re-walks
			// the schema graph, using cached texts where present, and stops at the first match.
			var found = EnumerateXsdsInWsdl(_serviceName.Value).FirstOrDefault(
				t => absoluteUri.Equals(t.Item1.AbsoluteNamespace) || absoluteUri.Equals(t.Item1.RelativeNamespace)
			);

			if (found == null)
			{
				// Thrown when no reachable schema has the requested namespace under either key.
				throw new XmlSchemaValidationException($"Schema {absoluteUrl} not found");
			}

			return found.Item2;
		}
	}
}
