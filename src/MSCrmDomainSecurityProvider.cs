/*
 * Checks a user's access to a Dynamics CRM record by finding the matching systemuser and asking
 * CRM what rights that principal has on the record. OnGetAccess gets the user's external system
 * links from the account store and builds an OR query over e-mail, Live ID and domain name through
 * createUserQuery. It takes the first systemuser found and sends a RetrievePrincipalAccessRequest,
 * and getAccessLevel maps the returned rights to an AccessLevel. Each CRM call runs on a new proxy
 * from createOrganizationServiceProxy, which picks online or on-premise credentials from the shape
 * of OrganizationServiceUrl; OnValidate uses the same kind of proxy to test the connection.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;
using Neudesic.ServiceModel.Channels.Crm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ServiceModel.Description;

namespace Pulse.MSCrm
{
	/// <summary>
	/// Connection settings are fixed at construction because the setters are private, so an
	/// instance always talks to the same endpoint with the same credentials.
	/// </summary>
	public class MSCrmDomainSecurityProvider : DomainSecurityProvider
	{
		public string OrganizationServiceUrl
		{
			get;
			private set;
		}

		public string UserName
		{
			get;
			private set;
		}

		public string Password
		{
			get;
			private set;
		}

		public string Domain
		{
			get;
			private set;
		}

		public MSCrmDomainSecurityProvider(Guid id, string name, string organizationServiceUrl, string userName, string password, string domain)
			: base(id, name)
		{
			this.OrganizationServiceUrl = organizationServiceUrl;
			this.UserName = userName;
			this.Password = password;
			this.Domain = domain;
		}

		#region DomainSecurityProvider methods

		/// <summary>
		/// Queries for an account whose id is a freshly generated GUID, which in practice matches
		/// nothing, and discards the result. The call only proves that the URL and credentials
		/// work. Any failure propagates as the proxy's own exception, whereas OnGetAccess wraps its
		/// failures.
		/// </summary>
		protected override void OnValidate()
		{
			using (OrganizationServiceProxy osp = createOrganizationServiceProxy())
			{
				QueryByAttribute q = new QueryByAttribute("account");
				q.ColumnSet = new ColumnSet("accountid");
				q.AddAttributeValue("accountid", Guid.NewGuid());

				osp.RetrieveMultiple(q);
			}
		}

		protected override AccessLevel OnGetAccess(UserAccount user, string url, string externalKey, Guid entityTypeId, AccountStore accountStore, FeedStore feedStore)
		{
			using (OrganizationServiceProxy osp = createOrganizationServiceProxy())
			{
				List<ExternalSystemLink> externalSystemLinks = accountStore.ListExternalSystemLinksForAccount(user);
				QueryExpression q = createUserQuery(user, externalSystemLinks);

				// An empty filter would match every systemuser, so no condition means no user.
				if (q.Criteria.Filters[0].Conditions.Count == 0)
				{
					return AccessLevel.None;
				}

				// Failures inside this block surface as DomainSecurityProviderException. That
				// includes a FormatException from new Guid when externalKey isn't a GUID.
				try
				{
					EntityCollection ec = osp.RetrieveMultiple(q);

					if (ec != null && ec.Entities != null && ec.Entities.Any())
					{
						// If several systemusers match the OR-ed conditions, only the first one
						// returned is checked.
						Entity e = ec[0];
						EntityType entityType = feedStore.GetEntityType(entityTypeId);

						if (entityType != null)
						{
							RetrievePrincipalAccessRequest rpar = new RetrievePrincipalAccessRequest();
							rpar.Principal = new EntityReference(e.LogicalName, e.Id);
							// The entity type's Code, lower-cased, serves as the CRM logical name
							// of the target record.
							rpar.Target = new EntityReference(entityType.Code.ToLower(), new Guid(externalKey));
							RetrievePrincipalAccessResponse resp = (RetrievePrincipalAccessResponse) osp.Execute(rpar);

							return getAccessLevel(resp.AccessRights);
						}
					}
				}
				catch (Exception ex)
				{
					throw new DomainSecurityProviderException("Unable to communicate with CRM.", ex);
				}
			}

			// Reached when no systemuser matches or when feedStore knows no entity type for
			// entityTypeId.
			return AccessLevel.None;
		}

		#endregion

		#region Private helper methods

		/// <summary>
		/// Builds a new proxy on every call; the caller owns it and disposes of it through using.
		/// </summary>
		private OrganizationServiceProxy createOrganizationServiceProxy()
		{
			if (isCrmOnline())
			{
				Uri organizationUri = new Uri(OrganizationServiceUrl);
				Uri discoveryServiceUri = new Uri("https://dev.crm.dynamics.com/XRMServices/2011/Discovery.svc");

				// Register device
				ClientCredentials deviceCredentials = DeviceIdManager.LoadOrRegisterDevice();

				// Credentials
				ClientCredentials credentials = new ClientCredentials();
				credentials.UserName.UserName = UserName;
				credentials.UserName.Password = Password;

				// Online sign-in uses the plain user name and password plus the device
				// credentials; Domain is not used on this path.
				return new OrganizationServiceProxy(organizationUri, discoveryServiceUri, credentials, deviceCredentials);
			}
			else
			{
				var config = ServiceConfigurationFactory.CreateConfiguration<IOrganizationService>(new Uri(OrganizationServiceUrl));
				ClientCredentials credentials = new ClientCredentials();
				credentials.Windows.ClientCredential = new NetworkCredential(UserName, Password, Domain);

				// On-premise sign-in uses Windows credentials, so Domain takes part in
				// authentication here.
				return new OrganizationServiceProxy(config, credentials);
			}
		}

		private bool isCrmOnline()
		{
			return (OrganizationServiceUrl.StartsWith("https://", StringComparison.InvariantCultureIgnoreCase) &&
				OrganizationServiceUrl.EndsWith(".api.crm.dynamics.com/XRMServices/2011/Organization.svc", StringComparison.InvariantCultureIgnoreCase));
		}

		/// <summary>
		/// Adds conditions to the caller's OR filter. Online, the same address is also matched
		/// against windowsliveid, which gives two conditions per address.
		/// </summary>
		private void addEmailConditions(FilterExpression filter, String email)
		{
			filter.AddCondition("internalemailaddress", ConditionOperator.Equal, email);

			// Support Live IDs for CRM Online
			if (isCrmOnline())
			{
				filter.AddCondition("windowsliveid", ConditionOperator.Equal, email);
			}
		}

		private QueryExpression createUserQuery(UserAccount user, List<ExternalSystemLink> externalSystemLinks)
		{
			var q = new QueryExpression("systemuser");
			q.ColumnSet = new ColumnSet("systemuserid");
			// Conditions are OR-ed, so any matching e-mail, Live ID or domain name finds the user;
			// with no e-mail and no usable links the filter is empty and OnGetAccess finds no user.
			FilterExpression filter = q.Criteria.AddFilter(LogicalOperator.Or);

			// Check for user's email address
			if (!string.IsNullOrWhiteSpace(user.EmailAddress))
			{
				addEmailConditions(filter, user.EmailAddress);
			}

			// Check for user's direct external system links
			foreach (ExternalSystemLink esl in externalSystemLinks)
			{
				// Skip null values, we can't do anything with them
				if (!string.IsNullOrWhiteSpace(esl.Key))
				{
					switch (esl.ExternalSystem)
					{
						// A key without @ adds no condition here.
						case "AccountProvider/Id":
							// ID is a GUID, but could be an email address too
							if (esl.Key.Contains("@"))
							{
								addEmailConditions(filter, esl.Key);
							}
							break;

						case "AccountProvider/Name":
							// Name is sometimes an email address or could be an AD name
							if (esl.Key.Contains("@"))
							{
								addEmailConditions(filter, esl.Key);
							}
							else
							{
								filter.AddCondition("domainname", ConditionOperator.Equal, esl.Key);
							}
							break;

						default: break; // Ignore everything else
					}
				}
			}

			return q;
		}

		/// <summary>
		/// The first test needs all eight flags at once, because HasFlag with a combined mask
		/// checks every bit. So Read|Write yields Write, Read|Append yields Read, and rights with
		/// neither Read nor Write yield None.
		/// </summary>
		private AccessLevel getAccessLevel(AccessRights rights)
		{
			if (rights.HasFlag(AccessRights.ReadAccess | AccessRights.WriteAccess | AccessRights.AppendAccess | AccessRights.AppendToAccess |
				AccessRights.CreateAccess | AccessRights.DeleteAccess | AccessRights.ShareAccess | AccessRights.AssignAccess))
			{
				return AccessLevel.Admin;
			}
			else if (rights.HasFlag(AccessRights.WriteAccess))
			{
				return AccessLevel.Write;
			}
			else if (rights.HasFlag(AccessRights.ReadAccess))
			{
				return AccessLevel.Read;
			}

			return AccessLevel.None;
		}

		#endregion
	}
}
