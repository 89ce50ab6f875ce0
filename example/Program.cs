using Newtonsoft.Json;
using Pulse;
using Pulse.MSCrm;
using System;
using System.IO;

namespace Example
{
	/// <summary>
	/// Does the host's part: reads the settings, creates and validates the provider, and asks for one
	/// user's access to one CRM record.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			try
			{
				var description = JsonConvert.DeserializeObject<MSCrmDomainSecurityProviderDescription>(File.ReadAllText(args[0]));
				Console.WriteLine(JsonConvert.SerializeObject(description.GetSecureCopy(password => "********"), Formatting.Indented));

				DomainSecurityProvider provider = description.CreateDomainSecurityProvider();
				provider.Validate();
				Console.WriteLine("The settings are valid.");

				if (args.Length >= 4)
				{
					var feedStore = new FeedStore();
					Guid entityTypeId = Guid.NewGuid();
					feedStore.EntityTypes[entityTypeId] = new EntityType() { Code = args[2] };
					var user = new UserAccount() { EmailAddress = args[1] };

					Console.WriteLine(provider.GetAccess(user, null, args[3], entityTypeId, new AccountStore(), feedStore));
				}

				return 0;
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
				return 1;
			}
		}
	}
}
