// Stand-in for CRM Online's device registration (a sign-in service, not rebuilt here): a device id and
// password are generated once, kept in a file under the user's local application data and loaded again
// on later calls.
using System;
using System.IO;
using System.ServiceModel.Description;

namespace Neudesic.ServiceModel.Channels.Crm
{
	public static class DeviceIdManager
	{
		public static ClientCredentials LoadOrRegisterDevice()
		{
			string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MSCrmDevice", "device.txt");

			if (!File.Exists(file))
			{
				Directory.CreateDirectory(Path.GetDirectoryName(file));
				File.WriteAllLines(file, new[] { "11" + Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N") });
			}

			string[] lines = File.ReadAllLines(file);
			ClientCredentials credentials = new ClientCredentials();
			credentials.UserName.UserName = lines[0];
			credentials.UserName.Password = lines[1];

			return credentials;
		}
	}
}
