/*
 * Groups the tunable settings for the buyable modules. It either loads them from the Weapons.xml
 * content file or builds hard-coded defaults, which Save writes out as XML. Each property's
 * settings type has to match what that module's Setup casts to: for example, ThunderJack.Setup
 * casts to AmmoWeaponSettings and Weapon.Setup casts to WeaponSettings, so changing a type here
 * can make Setup fail.
 */
namespace WarCrawlers.Settings
{
	public class WeaponsConfiguration
	{
		public WeaponSettings PixiGun { get; set; }
		public WeaponSettings TheWeasel { get; set; }
		/// <summary>
		/// This is AmmoWeaponSettings because ThunderJack.Setup reads Capacity and ReloadTime into
		/// the AmmoCounter's Max, Count and ReloadTime.
		/// </summary>
		public AmmoWeaponSettings ThunderJack { get; set; }
		public MetalSpitterWeaponSettings MetalSpitter { get; set; }
		public MinigunWeaponSettings Minigun { get; set; }
		public HomeWreckerWeaponSettings HomeWrecker { get; set; }
		public WeaponSettings FusionCannon { get; set; }
		public ACannonWeaponSettings ACannon { get; set; }
		/// <summary>
		/// Plain ModuleSettings, carrying only name, description, price, health, cooldown and
		/// trigger mode.
		/// </summary>
		public ModuleSettings Armor { get; set; }
		public BoosterSettings Booster { get; set; }

		/// <summary>
		/// Cleans the relative content path before deserializing, so the file is read from under
		/// the Content folder.
		/// </summary>
		public static WeaponsConfiguration Load() { return new Bismuth.Framework.Xml.XmlSerializer<WeaponsConfiguration>().Load(FileHelper.CleanPath(@"Content\Weapons.xml")); }
		/// <summary>
		/// Serializes CreateDefault to a fixed absolute path rather than to the content path that
		/// Load reads.
		/// </summary>
		public static void Save() { new Bismuth.Framework.Xml.XmlSerializer<WeaponsConfiguration>().Save(@"C:\Test\Weapons.xml", CreateDefault()); }

		/// <summary>
		/// Builds defaults in the units that Module and Weapon use. Cooldown is in milliseconds,
		/// counted down by Module.Update's elapsed time. Spread is in degrees, which Weapon.Setup
		/// converts to radians (5.7 becomes about 0.0995). Velocities are in pixels per second. For
		/// example, the Thunder Jack's 200 ms cooldown allows about five shots per second from its
		/// 25-round magazine. Its 80 health turns on smoke at rate 150 below 40 and at rate 25
		/// below 20.
		/// </summary>
		public static WeaponsConfiguration CreateDefault()
		{
			// Every entry uses TriggerMode.Auto, so Module.Trigger fires again each time the
			// cooldown runs out while the trigger stays held, instead of once per press.
			return new WeaponsConfiguration
			{
				PixiGun = new WeaponSettings
				{
					Name = "Pixi Gun",
					Description = new[] { "A cheap, slow and fragile gun.", "Perfect for spending your last $." },
					Price = 10,
					HealthPoints = 10,
					Cooldown = 1000,
					TriggerMode = Actors.TriggerMode.Auto,
					Damage = 2,
					Punch = 4,
					Count = 1,
					Spread = 5.7f,
					Recoil = 0,
					MinVelocity = 1800,
					MaxVelocity = 1800
				},
				TheWeasel = new WeaponSettings
				{
					Name = "Laser Blaster",
					Description = new[] { "Very fast firerate but low damage." },
					Price = 20,
					HealthPoints = 20,
					Cooldown = 200,
					TriggerMode = Actors.TriggerMode.Auto,
					Damage = 0.5f,
					Punch = 0,
					Count = 1,
					Spread = 0,
					Recoil = 0,
					MinVelocity = 1000,
					MaxVelocity = 1000
				},
				ThunderJack = new AmmoWeaponSettings
				{
					Name = "Thunder Jack",
					Description = new[] { "Fast firerate and medium damage.", "Limited ammo, but reloads gradually", "while fire button is not pressed." },
					Price = 70,
					HealthPoints = 80,
					Cooldown = 200,
					TriggerMode = Actors.TriggerMode.Auto,
					Damage = 2,
					Punch = 4,
					Count = 1,
					Spread = 5.7f,
					Recoil = 2,
					MinVelocity = 1800,
					MaxVelocity = 1800,
					Capacity = 25,
					ReloadTime = 100
				},
				MetalSpitter = new MetalSpitterWeaponSettings
				{
					Name = "Metal Spitter",
					Description = new[] { "Shoots several projectiles in a wide arc.", "Good damage, but limited range.", "The projectiles bounce off walls." },
					Price = 50,
					HealthPoints = 70,
					Cooldown = 1500,
					TriggerMode = Actors.TriggerMode.Auto,
					Damage = 2,
					DamageFar = 1,
					Punch = 6,
					PunchFar = 0.2f,
					Count = 6,
					Spread = 17.2f,
					Recoil = 6,
					MinVelocity = 1200,
					MaxVelocity = 2400,
					Duration = 2500,
					Damping = 0.97f
				},
				Minigun = new MinigunWeaponSettings
				{
					Name = "Minigun",
					Description = new[] { "Very fast firerate and medium damage.", "Limited ammo, but recharges while", "fire button is not pressed. Takes a short", "while to warm up." },
					Price = 100,
					HealthPoints = 80,
					Cooldown = 50,
					TriggerMode = Actors.TriggerMode.Auto,
					Damage = 2,
					Punch = 4,
					Count = 1,
					Spread = 4.5f,
					Recoil = 1,
					MinVelocity = 1800,
					MaxVelocity = 1800,
					Capacity = 50,
					ReloadTime = 50,
					SpinUpDownTime = 1000,
					AnimationSpeed = 40,
					SoundPitch = 100,
				},
				HomeWrecker = new HomeWreckerWeaponSettings
				{
					Name = "Home Wrecker",
					Description = new[] { "Shoots heatseeking missiles.", "Slow firerate and medium damage." },
					Price = 100,
					HealthPoints = 90,
					Cooldown = 2500,
					TriggerMode = Actors.TriggerMode.Auto,
					Damage = 6,
					Punch = 20,
					Count = 1,
					Spread = 0,
					Recoil = 7,
					MinVelocity = 800,
					MaxVelocity = 800,
					Duration = 5000,
					ArmedTimer = 300,
					RotationSpeed = 0.02f
				},
				FusionCannon = new WeaponSettings
				{
					Name = "Fusion Cannon",
					Description = new[] { "Very high damage but slow firerate.", "Hits instantly!" },
					Price = 150,
					HealthPoints = 110,
					Cooldown = 2000,
					TriggerMode = Actors.TriggerMode.Auto,
					Damage = 15,
					Punch = 10,
					Count = 1,
					Spread = 0,
					Recoil = 6
				},
				ACannon = new ACannonWeaponSettings
				{
					Name = "Big Berta",
					Description = new[] { "Lobs a grenade in the air which explodes", "once it hits the ground.", "Useful for shooting over walls." },
					Price = 140,
					HealthPoints = 80,
					Cooldown = 2000,
					TriggerMode = Actors.TriggerMode.Auto,
					Damage = 2,
					DamageFar = 1,
					Punch = 4,
					PunchFar = 0.2f,
					Count = 1,
					Spread = 0,
					Recoil = 10,
					MinVelocity = 800,
					MaxVelocity = 800,
					FragmentDuration = 1500,
					FragmentDamping = 0.97f,
					FragmentCount = 12,
					FragmentMinVelocity = 400,
					FragmentMaxVelocity = 1000
				},
				Armor = new ModuleSettings
				{
					Name = "Armor Plate",
					Description = new[] { "Armor plating that blocks projectiles." },
					Price = 20,
					HealthPoints = 70,
					Cooldown = 0,
					TriggerMode = Actors.TriggerMode.Auto
				},
				Booster = new BoosterSettings
				{
					Name = "Booster",
					Description = new[] { "Utility that gives you an instant", "turbo boost." },
					Price = 10,
					HealthPoints = 50,
					Cooldown = 2000,
					TriggerMode = Actors.TriggerMode.Auto,
					Boost = 50
				}
			};
		}
	}
}
