// Stand-in for the MAT (Mobile App Tracking) SDK's MATSDK.MATBinding. Nothing is sent anywhere:
// the calls are kept as state (the ids given to Init, the existing-user flag, sessions measured).
namespace MATSDK {
	public static class MATBinding {
		public static string AdvertiserId { get; private set; }
		public static string ConversionKey { get; private set; }
		public static bool ExistingUser { get; private set; }
		public static int SessionsMeasured { get; private set; }

		public static void Init(string advertiserId, string conversionKey) {
			AdvertiserId = advertiserId;
			ConversionKey = conversionKey;
		}

		public static void SetExistingUser(bool existingUser) {
			ExistingUser = existingUser;
		}

		public static void MeasureSession() {
			SessionsMeasured++;
		}
	}
}
