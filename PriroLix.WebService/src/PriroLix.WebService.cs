/*
 * Creates customizations on an organization service through the Xrm SDK: it opens a proxy with
 * Windows credentials, then sends entity and attribute creation requests through that proxy under
 * a given solution's unique name. Each creation method only acts when the wrapped metadata is
 * flagged for inclusion. Lookup attributes are created together with a one-to-many relationship.
 * Picklist attributes are rewritten to point at a global option set by name before their request
 * is sent.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System.ServiceModel.Description;

using PriroLix.Parser;

namespace PriroLix.WebService
{
    public static class WebServiceConnector
    {
        #region CreateConnection(ServerIPAddress, PortNumber, OrganizationName, Domain, Username, Password)
        public static OrganizationServiceProxy CreateConnection(String serverIPAddress, String portNumber, String organizationName, String domain, String username, String password)
        {
            // The three values are set on the Windows credential, which is passed to the proxy.
            ClientCredentials clientCredentials = new ClientCredentials();
                              clientCredentials.Windows.ClientCredential.Domain = domain;
                              clientCredentials.Windows.ClientCredential.UserName = username;
                              clientCredentials.Windows.ClientCredential.Password = password;

            // Builds the organization service address from server, port and organization over plain
            // HTTP; the proxy reads the service's metadata from it before it returns.
            return new OrganizationServiceProxy(new Uri(String.Format("http://{0}:{1}/{2}/XRMServices/2011/Organization.svc", serverIPAddress, portNumber, organizationName)), null, clientCredentials, null);
        }
        #endregion

        #region CreateEntity(Metadata, Proxy, SolutionName)
        public static void CreateEntity(ExtendedEntityMetadata metadata, OrganizationServiceProxy proxy, String solutionName)
        {
            // When the flag is false, nothing is sent and no error is raised.
            if (metadata.IncludeInTransaction)
            {
                CreateEntityRequest request = new CreateEntityRequest();
                                    request.Entity           = metadata.Metadata;
                                    request.HasActivities    = metadata.HasActivities;
                                    request.HasNotes         = metadata.HasNotes;
                                    request.PrimaryAttribute = metadata.PrimaryAttribute;
                                    request.SolutionUniqueName = solutionName;

                proxy.Execute(request);
            }
        }
        #endregion

        #region CreateAttribute(Metadata, Proxy, SolutionName)
        /// <summary>
        /// Lookup attributes go through a relationship request; every other attribute type goes
        /// through the plain attribute request built below.
        /// </summary>
        public static void CreateAttribute(ExtendedAttributeMetadata metadata, OrganizationServiceProxy proxy, String solutionName)
        {
            if (metadata.IncludeInTransaction)
            {
                CreateAttributeRequest request = new CreateAttributeRequest();
                                       request.SolutionUniqueName = solutionName;
                                       // The owner entity's name is lowercased, so "Account" is
                                       // sent as "account".
                                       request.EntityName = metadata.OwnerEntity.ToLower();
                                       request.Attribute  = metadata.Attribute;

                if (metadata.Attribute is LookupAttributeMetadata)
                {
                    LookupAttributeMetadata lookupMetadata = metadata.Attribute as LookupAttributeMetadata;

                    OneToManyRelationshipMetadata oneToManyRelationshipMetadata = new OneToManyRelationshipMetadata();
                                                  // At least two targets are needed, or indexing
                                                  // throws. With Targets {"contact", "account"},
                                                  // "account" is the referenced side, "contact" the
                                                  // referencing side, and the schema name becomes
                                                  // "new_account_contact".
                                                  oneToManyRelationshipMetadata.ReferencedEntity  = lookupMetadata.Targets[1];
                                                  oneToManyRelationshipMetadata.ReferencingEntity = lookupMetadata.Targets[0];
                                                  oneToManyRelationshipMetadata.SchemaName        = String.Format("new_{0}_{1}", lookupMetadata.Targets[1], lookupMetadata.Targets[0]);

                    CreateOneToManyRequest oneToManyRequest = new CreateOneToManyRequest();
                                           oneToManyRequest.Lookup                 = lookupMetadata;
                                           oneToManyRequest.OneToManyRelationship  = oneToManyRelationshipMetadata;

                    // This request creates the lookup attribute along with the relationship, so
                    // the attribute request built above is not executed on this path.
                    proxy.Execute(oneToManyRequest);
                }
                else
                {
                    if (metadata.Attribute is PicklistAttributeMetadata)
                    {
                        PicklistAttributeMetadata picklistMetadata      = metadata.Attribute as PicklistAttributeMetadata;
                        // A global option set is created first, so the attribute can refer to it.
                        if (picklistMetadata.OptionSet.IsGlobal.HasValue && picklistMetadata.OptionSet.IsGlobal.Value) proxy.Execute(new CreateOptionSetRequest() { SolutionUniqueName = solutionName, OptionSet = picklistMetadata.OptionSet });
                        String                    optionSetName = picklistMetadata.OptionSet.Name;
                                                  // The option set is replaced by an empty one that
                                                  // keeps only the name, marked global with picklist
                                                  // type, so the attribute request refers to the
                                                  // option set by name instead of carrying its
                                                  // options.
                                                  picklistMetadata.OptionSet    = new OptionSetMetadata();
                                                  picklistMetadata.OptionSet.Name     = optionSetName;
                                                  picklistMetadata.OptionSet.IsGlobal = true;
                                                  picklistMetadata.OptionSet.OptionSetType = OptionSetType.Picklist;
                    }

                    proxy.Execute(request);
                }
            }
        }
        #endregion
    }
}
