/*
 * Rewrites each WSDL document that WsdlExporter generates so its types section carries the XML
 * schemas its own schemas import, with the import elements taken out, leaving one self-contained
 * document. Only ExportEndpoint does any work. The contract export hook and every endpoint
 * behavior method are empty, so attaching this to an endpoint changes its WSDL output and nothing
 * at runtime.
 */
using System.Collections;
using System.Collections.Generic;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Xml.Schema;
using WsdlDescription = System.Web.Services.Description.ServiceDescription;

namespace TELVANEX.Server.HelperClasses
{
    /// <summary>
    /// Writes the endpoint's WSDL as one document: the XML schemas it would import are placed in
    /// its types section and the schema imports are removed.
    /// </summary>
    public class FlatWsdl : IWsdlExportExtension, IEndpointBehavior
    {
        public void ExportContract(WsdlExporter exporter, WsdlContractConversionContext context)
        {
        }

        public void ExportEndpoint(WsdlExporter exporter, WsdlEndpointConversionContext context)
        {
            XmlSchemaSet schemaSet = exporter.GeneratedXmlSchemas;
            foreach (WsdlDescription wsdl in exporter.GeneratedWsdlDocuments)
            {
                var importedSchemas = new List<XmlSchema>();
                // Only the imports of schemas already in the types section are followed, one level
                // deep. importedSchemas keeps first-seen order and holds each schema once, even
                // when several schemas import the same namespace.
                foreach (XmlSchema schema in wsdl.Types.Schemas)
                {
                    foreach (XmlSchemaObject include in schema.Includes)
                    {
                        if (include is XmlSchemaImport import)
                        {
                            foreach (XmlSchema imported in schemaSet.Schemas(import.Namespace))
                                if (!importedSchemas.Contains(imported)) importedSchemas.Add(imported);
                        }
                    }
                }
                // After this, the types section holds just the collected schemas.
                wsdl.Types.Schemas.Clear();
                foreach (var schema in importedSchemas)
                {
                    // Imports are copied into a separate list first, because removing them from
                    // schema.Includes while enumerating it would break the enumeration.
                    var imports = new ArrayList();
                    foreach (XmlSchemaObject include in schema.Includes)
                        if (include is XmlSchemaImport) imports.Add(include);
                    foreach (XmlSchemaObject import in imports) schema.Includes.Remove(import);
                    wsdl.Types.Schemas.Add(schema);
                }
            }
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }
        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) { }
        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher) { }
        public void Validate(ServiceEndpoint endpoint) { }
    }
}
