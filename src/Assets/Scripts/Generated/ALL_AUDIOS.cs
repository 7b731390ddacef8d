/// <summary>
/// Groups fixed unsigned 32-bit sound IDs into nested static classes: events, state groups with
/// their states, switch groups with their switches, game parameters, triggers, banks and busses.
/// Callers pass a named field such as AK.EVENTS.UI_BACK instead of a raw number. There are no
/// methods, and every member is a public static uint field that is not readonly, so code anywhere
/// can reassign one and every later reader sees the new value. States and switches share one
/// layout: a class per group holds its GROUP ID and a nested STATE or SWITCH class of values. Where
/// a name appears in several categories, it carries the same number in each. A bare value therefore
/// does not show which kind of ID it is.
/// </summary>
public class AK
{
	/// <summary>
	/// Event IDs. Starting and stopping an action are separate entries, such as BOOST_START and
	/// BOOST_STOP, or START_PROPELLER and STOP_PROPELLER, so each half of a pair is posted with its
	/// own ID.
	/// </summary>
	public class EVENTS
	{
		public static uint ACTIVATE_PISTON = 2312901762u;
		public static uint BALANCE_IMPACT = 3052070164u;
		public static uint BOOST_START = 2188867727u;
		public static uint BOOST_STOP = 1751967765u;
		public static uint DRAG_ON_GROUND_START = 3931243344u;
		public static uint DRAG_ON_GROUND_STOP = 7171388u;
		/// <summary>
		/// The EDITOR_ entries cover part placement, chassis snapping, drawing, erasing, undo and
		/// list navigation. Opening and closing a list are separate IDs.
		/// </summary>
		public static uint EDITOR_CHASSIS_SNAP = 1209398598u;
		public static uint EDITOR_CHASSIS_UNSNAP = 942485935u;
		public static uint EDITOR_DRAW_BEGIN = 2943863601u;
		public static uint EDITOR_ERASE_OBJECT = 3470550665u;
		public static uint EDITOR_SELECT_PART = 1680196223u;
		public static uint EDITOR_SELECTION = 3027012609u;
		public static uint EDITOR_SPAWN_PART = 96547950u;
		public static uint EDITOR_SUBLIST_CLOSE = 2521145816u;
		public static uint EDITOR_SUBLIST_IN = 4057730121u;
		public static uint EDITOR_SUBLIST_OPEN = 3114346140u;
		public static uint EDITOR_SUBLIST_OUT = 191029736u;
		public static uint EDITOR_SUSPENSION_INCREMENT = 3550236816u;
		public static uint EDITOR_UNDO = 2930310299u;
		public static uint EDITOR_VARIATION_LIST_CLOSE = 3719192838u;
		public static uint EDITOR_VARIATION_LIST_OPEN = 169566162u;
		public static uint EDITOR_WHEEL_ROTATION_BACKWARD = 2954489761u;
		public static uint EDITOR_WHEEL_ROTATION_FORWARD = 1742648185u;
		public static uint EDITOR_WHEEL_ROTATION_NONE = 2497046484u;
		/// <summary>
		/// FAIL and SUCCESS, further down, are the outcome events. STATES.IN_GAME_MUSIC_VOLUME also
		/// has an IGMV_FAIL state, which is a different number.
		/// </summary>
		public static uint FAIL = 2596272617u;
		public static uint GEAR_EASY_COLLECT = 539318994u;
		public static uint GEAR_HARD_COLLECT = 1607848575u;
		public static uint GEAR_MEDIUM_COLLECT = 1274145365u;
		public static uint GIFT_COLLECT = 3341244948u;
		public static uint IMPACT_OTHER = 149950340u;
		public static uint IMPACT_SUSPENSION = 2391847293u;
		public static uint IMPACT_WHEEL = 2136935487u;
		/// <summary>
		/// MUSCLE, RACER, TRACTOR and URBAN each have the same five entries: IDLE, OUT_OF_GAZ,
		/// SHUT_DOWN, START and THROTTLE. The numbers differ for each family.
		/// </summary>
		public static uint MUSCLE_IDLE = 1757810197u;
		public static uint MUSCLE_OUT_OF_GAZ = 293784180u;
		public static uint MUSCLE_SHUT_DOWN = 2303029520u;
		public static uint MUSCLE_START = 2013355481u;
		public static uint MUSCLE_THROTTLE = 2424758715u;
		/// <summary>
		/// Chapter 01 music has seven events. Chapter 02 has six, because it has no
		/// STOP_EDITOR_MUSIC entry.
		/// </summary>
		public static uint MUSIC_CHAPTER_01_EDITOR_ENTER = 3327224873u;
		public static uint MUSIC_CHAPTER_01_NEXT_LEVEL = 694476793u;
		public static uint MUSIC_CHAPTER_01_PHYSICS_START = 596089089u;
		public static uint MUSIC_CHAPTER_01_RETRY = 3682931613u;
		public static uint MUSIC_CHAPTER_01_SIMULATION_ENTER = 911680411u;
		public static uint MUSIC_CHAPTER_01_START_EDITOR_MUSIC = 2076556937u;
		public static uint MUSIC_CHAPTER_01_STOP_EDITOR_MUSIC = 4022702811u;
		public static uint MUSIC_CHAPTER_02_EDITOR_ENTER = 503760572u;
		public static uint MUSIC_CHAPTER_02_NEXT_LEVEL = 2486511592u;
		public static uint MUSIC_CHAPTER_02_PHYSICS_START = 1162155686u;
		public static uint MUSIC_CHAPTER_02_RETRY = 38326950u;
		public static uint MUSIC_CHAPTER_02_SIMULATION_ENTER = 3357175330u;
		public static uint MUSIC_CHAPTER_02_START_EDITOR_MUSIC = 828981744u;
		public static uint MUSIC_MENU_ENTER = 1621893887u;
		public static uint MUSIC_MENU_STOP = 3264661319u;
		/// <summary>
		/// Paired with RESUME_MASTER_AUDIO_BUS further down. Both are event IDs and are separate
		/// from the bus ID BUSSES.MASTER_AUDIO_BUS.
		/// </summary>
		public static uint PAUSE_MASTER_AUDIO_BUS = 2927944082u;
		public static uint PLAY_DOOR_PULLED_BY_CRANE = 2812807299u;
		public static uint PLAY_MONSTER_ONE_TRACK_MOVE = 875832775u;
		public static uint PLAY_MOVING_LOOP = 955152373u;
		public static uint PLAY_PUSH_BUTTON_SWITCH = 1726645672u;
		public static uint PLAY_STEAM_WHISTLE = 400650321u;
		public static uint POWER_CHORD_INCREMENT = 2408597677u;
		public static uint RACER_IDLE = 781711433u;
		public static uint RACER_OUT_OF_GAZ = 1788133472u;
		public static uint RACER_SHUT_DOWN = 279771804u;
		public static uint RACER_START = 652567325u;
		public static uint RACER_THROTTLE = 2017662151u;
		/// <summary>
		/// The RESULTS_ entries mirror GEAR_EASY_COLLECT, GEAR_MEDIUM_COLLECT, GEAR_HARD_COLLECT
		/// and GIFT_COLLECT above, but they have their own numbers.
		/// </summary>
		public static uint RESULTS_GEAR_EASY = 2831236182u;
		public static uint RESULTS_GEAR_HARD = 1760342787u;
		public static uint RESULTS_GEAR_MEDIUM = 2867781785u;
		public static uint RESULTS_GIFT = 1833633026u;
		public static uint RESUME_MASTER_AUDIO_BUS = 1753569085u;
		public static uint RING_TOUCHED = 3587392108u;
		public static uint SART_LEVEL_01_SIM_AMBIANCE = 2164596833u;
		public static uint START_BALANCE_MOVE = 892106298u;
		public static uint START_LEVEL_01_CROWD_WAITING = 1882478768u;
		public static uint START_PROPELLER = 1514679939u;
		public static uint START_SPINNING_WHEEL = 2122350580u;
		public static uint STOP_BALANCE_MOVE = 1083008680u;
		public static uint STOP_LEVEL_01_CROWD_WAITING = 1695890242u;
		public static uint STOP_LEVEL_01_SIM_AMBIANCE = 3199485159u;
		public static uint STOP_PROPELLER = 2981089145u;
		public static uint STOP_SPINNING_WHEEL = 766053454u;
		public static uint SUCCESS = 3625060726u;
		public static uint TRACTOR_IDLE = 339532267u;
		public static uint TRACTOR_OUT_OF_GAZ = 2927487470u;
		public static uint TRACTOR_SHUT_DOWN = 4177924214u;
		public static uint TRACTOR_START = 3080533795u;
		public static uint TRACTOR_THROTTLE = 2477920945u;
		public static uint UI_BACK = 2024222415u;
		/// <summary>
		/// The UI_ entries are interface sounds. The coin and refresh entries come as small sets,
		/// such as UI_COINS_IN_GAUGE with UI_COINS_IN_GAUGE_LAST, each with its own ID.
		/// </summary>
		public static uint UI_COINS_IN_GAUGE = 3843005170u;
		public static uint UI_COINS_IN_GAUGE_LAST = 2577474201u;
		public static uint UI_COINS_RECEIVED = 3909152842u;
		public static uint UI_COINS_SPENDING = 1310614059u;
		public static uint UI_COINS_SPENDING_ZOOM = 4184627563u;
		public static uint UI_FORWARD = 301140529u;
		public static uint UI_REFRESH_DOWN = 3171091218u;
		public static uint UI_REFRESH_POPULATE = 3435760380u;
		public static uint UI_REFRESH_START = 121502730u;
		public static uint UI_REFRESH_UP = 51766801u;
		public static uint UI_SELECTION = 3967693624u;
		public static uint UI_SLIDER_TICK = 1100592051u;
		public static uint UI_START_GAMEPLAY = 889383997u;
		public static uint URBAN_IDLE = 929764104u;
		public static uint URBAN_OUT_OF_GAZ = 1697331297u;
		public static uint URBAN_SHUT_DOWN = 3004432683u;
		public static uint URBAN_START = 3450769802u;
		public static uint URBAN_THROTTLE = 1950187574u;
		public static uint WHEELS_FIGHTING_START = 2459982335u;
		public static uint WHEELS_FIGHTING_STOP = 3029540933u;
	}
	/// <summary>
	/// State IDs. A state value is used together with the GROUP of the class that holds it.
	/// </summary>
	public class STATES
	{
		public class IN_GAME_MUSIC_VOLUME
		{
			/// <summary>
			/// Equal to GAME_PARAMETERS.IN_GAME_MUSIC_VOLUME, which has the same name.
			/// </summary>
			public static uint GROUP = 2178388238u;
			
			public class STATE
			{
				/// <summary>
				/// IGMV_100 and IGMV_FAIL are the only two states in this group.
				/// </summary>
				public static uint IGMV_100 = 466485980u;
				public static uint IGMV_FAIL = 3973518743u;
			} // STATE
		} // IN_GAME_MUSIC_VOLUME
	} // STATES
	/// <summary>
	/// Switch IDs, laid out like STATES with a GROUP ID and a nested SWITCH class.
	/// </summary>
	public class SWITCHES
	{
		public class MUSIC
		{
			/// <summary>
			/// Equal to BANKS.MUSIC and BUSSES.MUSIC.
			/// </summary>
			public static uint GROUP = 3991942870u;
			
			public class SWITCH
			{
				public static uint ACTION = 209137191u;
				/// <summary>
				/// Equal to BANKS.EDITOR.
				/// </summary>
				public static uint EDITOR = 1231813414u;
				public static uint SIM = 577793786u;
			} // SWITCH
		} // MUSIC
		/// <summary>
		/// The five NUMBER_OF_ENGINES groups have distinct GROUP IDs but identical MANY and ONE
		/// values. Only the GROUP ID tells which group a switch value targets.
		/// </summary>
		public class NUMBER_OF_ENGINES
		{
			public static uint GROUP = 1620675526u;
			
			public class SWITCH
			{
				public static uint MANY = 3145131320u;
				public static uint ONE = 1064933119u;
			} // SWITCH
		} // NUMBER_OF_ENGINES
		public class NUMBER_OF_ENGINES_MUSCLE
		{
			public static uint GROUP = 1542508956u;
			
			public class SWITCH
			{
				public static uint MANY = 3145131320u;
				public static uint ONE = 1064933119u;
			} // SWITCH
		} // NUMBER_OF_ENGINES_MUSCLE
		public class NUMBER_OF_ENGINES_RACER
		{
			public static uint GROUP = 1239367080u;
			
			public class SWITCH
			{
				public static uint MANY = 3145131320u;
				public static uint ONE = 1064933119u;
			} // SWITCH
		} // NUMBER_OF_ENGINES_RACER
		public class NUMBER_OF_ENGINES_TRACTOR
		{
			public static uint GROUP = 1302528682u;
			
			public class SWITCH
			{
				public static uint MANY = 3145131320u;
				public static uint ONE = 1064933119u;
			} // SWITCH
		} // NUMBER_OF_ENGINES_TRACTOR
		public class NUMBER_OF_ENGINES_URBAN
		{
			public static uint GROUP = 2985600719u;
			
			public class SWITCH
			{
				public static uint MANY = 3145131320u;
				public static uint ONE = 1064933119u;
			} // SWITCH
		} // NUMBER_OF_ENGINES_URBAN
		public class RACE_STINGER
		{
			public static uint GROUP = 1187024477u;
			
			public class SWITCH
			{
				public static uint ACTIVE = 58138747u;
				public static uint EMPTY = 3354297748u;
			} // SWITCH
		} // RACE_STINGER
	}
	/// <summary>
	/// Game parameter IDs. The values sent with them, and their ranges, are not defined here.
	/// </summary>
	public class GAME_PARAMETERS
	{
		public static uint AIR_VELOCITY = 2674723547u;
		public static uint DRAG_VELOCITY = 4058425895u;
		public static uint DRAW_INCREMENT = 2026705933u;
		public static uint ENGINE_LOAD = 1993809446u;
		public static uint FORCE_FIELD_DEPTH = 4137917905u;
		public static uint IMPACT_VELOCITY = 238739503u;
		public static uint IN_GAME_MUSIC_VOLUME = 2178388238u;
		public static uint MASTER_VOLUME_MUSIC = 1200001716u;
		public static uint MASTER_VOLUME_SFX = 2786077116u;
		public static uint MUSIC_IN_SIM = 907897640u;
		public static uint MUSIC_PULL_STRING = 1475533160u;
		public static uint POWER_CHORD_LENGHT = 1945133446u;
		/// <summary>
		/// The SS_AIR_ prefix is shared by ten parameters, from FEAR through TURBULENCE.
		/// </summary>
		public static uint SS_AIR_FEAR = 1351367891u;
		public static uint SS_AIR_FREEFALL = 3002758120u;
		public static uint SS_AIR_FURY = 1029930033u;
		public static uint SS_AIR_MONTH = 2648548617u;
		public static uint SS_AIR_PRESENCE = 3847924954u;
		public static uint SS_AIR_RPM = 822163944u;
		public static uint SS_AIR_SIZE = 3074696722u;
		public static uint SS_AIR_STORM = 3715662592u;
		public static uint SS_AIR_TIMEOFDAY = 3203397129u;
		public static uint SS_AIR_TURBULENCE = 4160247818u;
		public static uint START_IDLE = 1740879768u;
		public static uint SUSPENSION_STRETCH = 1278898680u;
		public static uint WEIGHT = 2018623641u;
		public static uint WHEEL_VELOCITY = 1782653908u;
	}
	public class TRIGGERS
	{
		public static uint IN_SIM = 4222109600u;
		public static uint LAUNCH = 17302528u;
	}
	/// <summary>
	/// Bank IDs. INIT comes first and is outside the alphabetical order of the rest. GAMEPLAY,
	/// MUSIC, RESULTS and VEHICLE equal the bus IDs of the same names, and EDITOR equals
	/// SWITCHES.MUSIC.SWITCH.EDITOR.
	/// </summary>
	public class BANKS
	{
		public static uint INIT = 1355168291u;
		public static uint BALANCE = 429005311u;
		public static uint COINS = 2936699729u;
		public static uint DOOR_PULLED_BY_CRANE = 3582917244u;
		public static uint EDITOR = 1231813414u;
		public static uint GAMEPLAY = 89505537u;
		public static uint MENU = 2607556080u;
		public static uint MONSTER_ONE = 2207031364u;
		public static uint MOVING_LOOP = 3603668248u;
		public static uint MUSIC = 3991942870u;
		public static uint MUSIC_MENU = 1598298728u;
		public static uint PISTON = 324443138u;
		public static uint PUSH_BUTTON = 1679310360u;
		public static uint RESULTS = 3780578133u;
		public static uint RING_BOOST = 1792235427u;
		public static uint SPINNING_WHEEL = 1258649179u;
		public static uint UI = 1551306167u;
		public static uint VEHICLE = 2025709351u;
	}
	/// <summary>
	/// Bus IDs. Several of them equal the bank IDs of the same names, as listed in BANKS.
	/// </summary>
	public class BUSSES
	{
		public static uint AMBIANCE = 2981377429u;
		public static uint GAMEPLAY = 89505537u;
		public static uint IMPACTS_HARD = 884593437u;
		public static uint IMPACTS_OTHER = 1485674204u;
		public static uint IN_GAME = 2967546505u;
		public static uint MASTER_AUDIO_BUS = 3803692087u;
		public static uint MUSIC = 3991942870u;
		public static uint RESULTS = 3780578133u;
		public static uint SFX = 393239870u;
		public static uint VEHICLE = 2025709351u;
	}
}
