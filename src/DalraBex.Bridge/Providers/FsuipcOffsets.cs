namespace DalraBex.Bridge.Providers;

/// <summary>
/// FSUIPC offset definitions.
/// </summary>
public static class FsuipcOffsets
{
    // Basic flight data
    public const int OnGround = 0x366; // 870 decimal
    public const int Engine1Combustion = 0x894; // 2196 decimal
    public const int GroundSpeed = 0x2B4; // 692 decimal
    public const int VerticalSpeed = 0x2C8; // 712 decimal
    /// <summary>
    /// Latitude, Longitude and Altitude start 8 bytes apart, so none of these fields can exceed 8
    /// bytes without overlapping the next.
    /// </summary>
    public const int Latitude = 0x560; // 1376 decimal
    public const int Longitude = 0x568; // 1384 decimal
    public const int Altitude = 0x570; // 1392 decimal
    public const int TrueHeading = 0x580; // 1408 decimal
    public const int BankAngle = 0x57C; // 1404 decimal

    // APU and fuel
    public const int ApuGeneratorActive = 0xB51; // 2897 decimal
    public const int FuelTotalWeight = 0x126C; // 4716 decimal

    // Speed and movement
    public const int IndicatedAirspeed = 0x2BC; // 700 decimal
    /// <summary>
    /// PitchAngle, BankAngle and TrueHeading sit 4 bytes apart (0x578, 0x57C, 0x580).
    /// </summary>
    public const int PitchAngle = 0x578; // 1400 decimal

    // Control surfaces
    public const int GearHandlePosition = 0xBEC; // 3052 decimal
    public const int FlapHandlePosition = 0xBDC; // 3036 decimal
    public const int AutopilotMaster = 0x7BC; // 1980 decimal

    // Lights
    public const int LightStates = 0xD0C; // 3340 decimal

    // Spoilers
    public const int SpoilerPosition = 0xBD0; // 3024 decimal

    // Additional positions
    public const int GForce = 0x11BA; // 4538 decimal

    // Warning systems
    public const int StallWarning = 0x36C; // 876 decimal
    /// <summary>
    /// This is one byte after StallWarning (0x36C), so StallWarning can be at most one byte wide.
    /// </summary>
    public const int OverspeedFlag = 0x36D; // 877 decimal

    // Fuel tanks percentages
    public const int FuelLeftTankPercent = 0xB7C; // 2940 decimal
    public const int FuelRightTankPercent = 0xB94; // 2964 decimal

    // Flight status
    public const int CrashFlag = 0x840; // 2112 decimal

    // Simulator state
    public const int PauseIndicator = 0x264; // 612 decimal
    public const int SlewMode = 0x5DC; // 1500 decimal

    // Parking brake
    public const int ParkingBrake = 0xBC8; // 3016 decimal

    // Aircraft info (string offsets)
    public const int AtcModel = 0x3500; // 13568 decimal
    /// <summary>
    /// A read of 24 bytes from AtcModel covers 0x3500 through 0x3517.
    /// </summary>
    public const int AtcModelLength = 24;
    public const int Registration = 0x313C; // 12604 decimal  
    /// <summary>
    /// A read of 12 bytes from Registration covers 0x313C through 0x3147.
    /// </summary>
    public const int RegistrationLength = 12;

    // FS Version
    public const int FsVersion = 0x3308; // 13064 decimal
    
    /// <summary>
    /// Hour and minute are adjacent bytes, for example local hour 0x238 and local minute 0x239.
    /// </summary>
    public const int LocalHour = 0x238; //568 decimal
    public const int LocalMinute = 0x239; //569 decimal
    public const int ZuluHour = 0x23B; //571 decimal
    public const int ZuluMinute = 0x23C; //572 decimal
}
