// Stand-in for the VK sign-in service's provider (a sign-in service is not rebuilt): every
// operation ends at once, unsuccessfully, with the lobby's vk_unknown alert.
namespace BravelandOnline.Core
{
	public class VKRegisterProvider : RegisterProvider
	{
		public override string trackingCode { get { return "vk"; } }

		protected override RegisterProviderOperation Unavailable()
		{
			LobbyScreen.ShowError(LobbyScreen.ErrorVKUnknown);
			return base.Unavailable();
		}
	}
}
