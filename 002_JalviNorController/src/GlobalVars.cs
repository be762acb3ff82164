using System;
using JalviNor.Controller;

namespace JalviNor.Controller
{
    /// <summary>
    /// Shared process-wide state with no locking; the System counts stay 0 until something fills
    /// them from the controller.
    /// </summary>
    class GlobalVars
    {
        public const string appSettingFileName = "FendeLinDataLoggerSettings.xml";
        /// <summary>
        /// Axis enumerates exactly this many values, 0 through 63.
        /// </summary>
        public const int MAX_AXES = 64;
        public const int MAX_SLAVES = 256;
        /// <summary>
        /// ProgramBuffer runs to ACSC_BUFFER_64, one index past this count, so a loop bounded by
        /// this constant never reaches it.
        /// </summary>
        public const int MAX_BUFFERS = 64;

        static public string appStartUpPath = String.Empty;
        static public bool appRunning = false;
        static public string appLanguage = "en";

        // Controller Hardware Information
        static public int SystemAxisCount = 0;
        static public int SystemSlaveCount = 0;
        static public int SystemBufferCount = 0;
        
    }

    public enum Axis
    {
        ACSC_AXIS_0 = 0,
        ACSC_AXIS_1 = 1,
        ACSC_AXIS_2 = 2,
        ACSC_AXIS_3 = 3,
        ACSC_AXIS_4 = 4,
        ACSC_AXIS_5 = 5,
        ACSC_AXIS_6 = 6,
        ACSC_AXIS_7 = 7,
        ACSC_AXIS_8 = 8,
        ACSC_AXIS_9 = 9,
        ACSC_AXIS_10 = 10,
        ACSC_AXIS_11 = 11,
        ACSC_AXIS_12 = 12,
        ACSC_AXIS_13 = 13,
        ACSC_AXIS_14 = 14,
        ACSC_AXIS_15 = 15,
        ACSC_AXIS_16 = 16,
        ACSC_AXIS_17 = 17,
        ACSC_AXIS_18 = 18,
        ACSC_AXIS_19 = 19,
        ACSC_AXIS_20 = 20,
        ACSC_AXIS_21 = 21,
        ACSC_AXIS_22 = 22,
        ACSC_AXIS_23 = 23,
        ACSC_AXIS_24 = 24,
        ACSC_AXIS_25 = 25,
        ACSC_AXIS_26 = 26,
        ACSC_AXIS_27 = 27,
        ACSC_AXIS_28 = 28,
        ACSC_AXIS_29 = 29,
        ACSC_AXIS_30 = 30,
        ACSC_AXIS_31 = 31,
        ACSC_AXIS_32 = 32,
        ACSC_AXIS_33 = 33,
        ACSC_AXIS_34 = 34,
        ACSC_AXIS_35 = 35,
        ACSC_AXIS_36 = 36,
        ACSC_AXIS_37 = 37,
        ACSC_AXIS_38 = 38,
        ACSC_AXIS_39 = 39,
        ACSC_AXIS_40 = 40,
        ACSC_AXIS_41 = 41,
        ACSC_AXIS_42 = 42,
        ACSC_AXIS_43 = 43,
        ACSC_AXIS_44 = 44,
        ACSC_AXIS_45 = 45,
        ACSC_AXIS_46 = 46,
        ACSC_AXIS_47 = 47,
        ACSC_AXIS_48 = 48,
        ACSC_AXIS_49 = 49,
        ACSC_AXIS_50 = 50,
        ACSC_AXIS_51 = 51,
        ACSC_AXIS_52 = 52,
        ACSC_AXIS_53 = 53,
        ACSC_AXIS_54 = 54,
        ACSC_AXIS_55 = 55,
        ACSC_AXIS_56 = 56,
        ACSC_AXIS_57 = 57,
        ACSC_AXIS_58 = 58,
        ACSC_AXIS_59 = 59,
        ACSC_AXIS_60 = 60,
        ACSC_AXIS_61 = 61,
        ACSC_AXIS_62 = 62,
        ACSC_AXIS_63 = 63,
    } // The enumerator of axes (up to 64) 
    /// <summary>
    /// Values are register addresses, not flags; the A/B pairs are one apart except CRC_A and
    /// CRC_B, which are two apart.
    /// </summary>
    public enum EcErrRegister
    {
        CRC_A = 0x300,
        CRC_B = 0x302,
        FwdCRC_A = 0x308,
        FwdCRC_B = 0x309,
        ProcCRC = 0x30C,
        PdiError = 0x30D,
        LostLinkA = 0x310,
        LostLinkB = 0x311,
    } // The enumerator of Ethernet/EtherCAT diagnostic registers

    public enum ProgramBuffer
    {
        /// <summary>
        /// The two negative values are selectors, not buffer indices; exclude them before indexing
        /// an array by buffer number.
        /// </summary>
        ACSC_BUFFER_ALL = -2,
        ACSC_NONE = -1,
        ACSC_BUFFER_0 = 0,
        ACSC_BUFFER_1 = 1,
        ACSC_BUFFER_2 = 2,
        ACSC_BUFFER_3 = 3,
        ACSC_BUFFER_4 = 4,
        ACSC_BUFFER_5 = 5,
        ACSC_BUFFER_6 = 6,
        ACSC_BUFFER_7 = 7,
        ACSC_BUFFER_8 = 8,
        ACSC_BUFFER_9 = 9,
        ACSC_BUFFER_10 = 10,
        ACSC_BUFFER_11 = 11,
        ACSC_BUFFER_12 = 12,
        ACSC_BUFFER_13 = 13,
        ACSC_BUFFER_14 = 14,
        ACSC_BUFFER_15 = 15,
        ACSC_BUFFER_16 = 16,
        ACSC_BUFFER_17 = 17,
        ACSC_BUFFER_18 = 18,
        ACSC_BUFFER_19 = 19,
        ACSC_BUFFER_20 = 20,
        ACSC_BUFFER_21 = 21,
        ACSC_BUFFER_22 = 22,
        ACSC_BUFFER_23 = 23,
        ACSC_BUFFER_24 = 24,
        ACSC_BUFFER_25 = 25,
        ACSC_BUFFER_26 = 26,
        ACSC_BUFFER_27 = 27,
        ACSC_BUFFER_28 = 28,
        ACSC_BUFFER_29 = 29,
        ACSC_BUFFER_30 = 30,
        ACSC_BUFFER_31 = 31,
        ACSC_BUFFER_32 = 32,
        ACSC_BUFFER_33 = 33,
        ACSC_BUFFER_34 = 34,
        ACSC_BUFFER_35 = 35,
        ACSC_BUFFER_36 = 36,
        ACSC_BUFFER_37 = 37,
        ACSC_BUFFER_38 = 38,
        ACSC_BUFFER_39 = 39,
        ACSC_BUFFER_40 = 40,
        ACSC_BUFFER_41 = 41,
        ACSC_BUFFER_42 = 42,
        ACSC_BUFFER_43 = 43,
        ACSC_BUFFER_44 = 44,
        ACSC_BUFFER_45 = 45,
        ACSC_BUFFER_46 = 46,
        ACSC_BUFFER_47 = 47,
        ACSC_BUFFER_48 = 48,
        ACSC_BUFFER_49 = 49,
        ACSC_BUFFER_50 = 50,
        ACSC_BUFFER_51 = 51,
        ACSC_BUFFER_52 = 52,
        ACSC_BUFFER_53 = 53,
        ACSC_BUFFER_54 = 54,
        ACSC_BUFFER_55 = 55,
        ACSC_BUFFER_56 = 56,
        ACSC_BUFFER_57 = 57,
        ACSC_BUFFER_58 = 58,
        ACSC_BUFFER_59 = 59,
        ACSC_BUFFER_60 = 60,
        ACSC_BUFFER_61 = 61,
        ACSC_BUFFER_62 = 62,
        ACSC_BUFFER_63 = 63,
        ACSC_BUFFER_64 = 64,
    } // The enumerator of program buffers numbers
    public enum Connect_Type
    {	
        SIMULATOR,
	    TCPIP,
	    Ethernet = TCPIP,
    };
    
    [Flags]
    public enum MotorStates                // Describes the current state of the motor.
	{	
		/// <summary>
		/// -1 sets every bit, so HasFlag(ACSC_ALL) is true only when all 32 bits are set, and
		/// ACSC_ALL matches any state in a bitwise AND test.
		/// </summary>
		ACSC_ALL		= (-1),			 // All fields in the struct are to be checked and returned.
		ACSC_NONE		= 0x00000000,    // No states set. 
		ACSC_MST_ENABLE	= 0x00000001,	 // Feedback loop active state is set.
		/// <summary>
		/// Bits 0x2 through 0x8 are unassigned here; a raw state word carrying them still casts but
		/// prints as a number.
		/// </summary>
		ACSC_MST_INPOS	= 0x00000010,	 // Motor in position state is set.
		ACSC_MST_MOVE	= 0x00000020,	 // Motor moving state is set.
		ACSC_MST_ACC	= 0x00000040, 	 // Motor acceleration state is set.
		MST_ENABLE = ACSC_MST_ENABLE, MST_INPOS = ACSC_MST_INPOS, MST_MOVE = ACSC_MST_MOVE, MST_ACC = ACSC_MST_ACC,
		MotorStateMotorOn = ACSC_MST_ENABLE, MotorStateInPosition = ACSC_MST_INPOS, MotorStateInMotion = ACSC_MST_MOVE, MotorStateInAccel = ACSC_MST_ACC,
	} // The enumerator of motor states

    [Flags]
    public enum ProgramStates            // Describes the state of the program in a program buffer.
    {
        /// <summary>
        /// As with MotorStates, -1 is every bit, meant as a request mask rather than a state a
        /// buffer reports.
        /// </summary>
        ACSC_ALL = (-1),               // All fields in the struct are to be checked and returned.
        ACSC_NONE				= 0x00000000,    // No states set. 
        ACSC_PST_COMPILED			= 0x00000001,    // The program buffer includes compiled code.
        ACSC_PST_RUN				= 0x00000002,    // Program run state is set.
        ACSC_PST_SUSPEND			= 0x00000004,    // Program suspend state is set.
        ACSC_PST_DEBUG				= 0x00000020,    // Debug state is set.
        /// <summary>
        /// Bits 0x8, 0x10 and 0x40 are unassigned in this enum.
        /// </summary>
        ACSC_PST_AUTO				= 0x00000080,    // Resume auto state is set.
    } // The enumerator of program states


    [Flags]
    public enum SafetyControlMasks : uint    // Describes the Safety Control circuit mask states.
    {	
        ACSC_NONE		= 0x00000000, 
        /// <summary>
        /// Right Limit.
        /// </summary>
        ACSC_SAFETY_RL			= 0x00000001,	// Right Limit.
        /// <summary>
        /// Left Limit.
        /// </summary>
        ACSC_SAFETY_LL			= 0x00000002,	// Left Limit.
        /// <summary>
        /// Network.
        /// </summary>
        ACSC_SAFETY_NETWORK		= 0x00000004,	// Network.
        /// <summary>
        /// High Oil Temperature for The Hot Oil limit option.
        /// </summary>
        ACSC_SAFETY_HOT			= 0x00000010,	// High Oil Temperature for The Hot Oil limit option.
        /// <summary>
        /// Software Positive Limit, left-shifted once.
        /// </summary>
        ACSC_SAFETY_SRL			= 0x00000020,	// Software Positive Limit.
        /// <summary>
        /// Software Negative Limit, left-shifted once.
        /// </summary>
        ACSC_SAFETY_SLL			= 0x00000040,	// Software Negative Limit.
        /// <summary>
        /// Encoder noise, left shifted once.
        /// </summary>
        ACSC_SAFETY_ENCNC		= 0x00000080, 	// 0x00000080
        /// <summary>
        /// Encoder(2) noise, left shifted once.
        /// </summary>
        ACSC_SAFETY_ENC2NC		= 0x00000100,	// 0x00000100
        /// <summary>
        /// Drive Error.
        /// </summary>
        ACSC_SAFETY_DRIVE		= 0x00000200,	// Drive Error.
        /// <summary>
        /// Motion Error: Encoder.
        /// </summary>
        ACSC_SAFETY_ENC			= 0x00000400,	// Motion Error: Encoder.
        /// <summary>
        /// Motion Error: Encoder 2.
        /// </summary>
        ACSC_SAFETY_ENC2		= 0x00000800,	// Motion Error: Encoder 2.
        /// <summary>
        /// Motion Error: Position Error.
        /// </summary>
        ACSC_SAFETY_PE			= 0x00001000,	// Motion Error: Position Error.                                                    
        /// <summary>
        /// Motion Error: Command Position Error.
        /// </summary>
        ACSC_SAFETY_CPE			= 0x00002000,	// Motion Error: Command Position Error.
        /// <summary>
        /// Motion Error: Velocity Limit Error.
        /// </summary>
        ACSC_SAFETY_VL			= 0x00004000,	// Velocity Limit Error.
        /// <summary>
        /// Motion Error: Acceleration Limit Error.
        /// </summary>
        ACSC_SAFETY_AL			= 0x00008000,	// Acceleration Limit Error.
        /// <summary>
        /// Motion Error: Current Limit Error.
        /// </summary>
        ACSC_SAFETY_CL			= 0x00010000,	// Current Limit Error.
        /// <summary>
        /// Motion Error: Smart PEG.
        /// </summary>
        ACSC_SAFETY_SP			= 0x00020000,	// Smart PEG.
        /// <summary>
        /// Motion Error: Safe Torque Off (STO).
        /// </summary>
        ACSC_SAFETY_STO			= 0x00040000,	// Safe Torque Off (STO).
        /// <summary>
        /// Motion Error: HSS incremental.
        /// </summary>
        ACSC_SAFETY_HSSINC		= 0x00100000,	// HSS incremental.
        /// <summary>
        /// Motion Error: External Safety.
        /// </summary>
        ACSC_SAFETY_EXTNT		= 0x00800000,	// External Safety.
        /// <summary>
        /// Motor Power Stage Overheat.
        /// </summary>
        ACSC_SAFETY_TEMP		= 0x01000000,	// Motor Power Stage Overheat.
        /// <summary>
        /// Internal Error: Program Execution Error.
        /// </summary>
        ACSC_SAFETY_PROG		= 0x02000000,	// Program Execution Error.
        /// <summary>
        /// Internal Error: Memory Corruption Error.
        /// </summary>
        ACSC_SAFETY_MEM			= 0x04000000,	// Memory Corruption Error.
        /// <summary>
        /// Internal Error: Time Monitoring Error.
        /// </summary>
        ACSC_SAFETY_TIME		= 0x08000000,	// Time Monitoring Error.
        /// <summary>
        /// Internal Error: Encode signal ES. 
        /// </summary>
        ACSC_SAFETY_ES			= 0x10000000,	// Encode signal ES.
        /// <summary>
        /// Internal Error: Motion interpreter internal error.
        /// </summary>
        ACSC_SAFETY_INT			= 0x20000000,	// Motion interpreter internal error.
        /// <summary>
        /// Internal Error: Auto- tuning error.
        /// </summary>
        ACSC_SAFETY_INTGR		= 0x40000000,	// Auto- tuning error.
        /// <summary>
        /// Internal Error Failure: Others errors reasons.
        /// </summary>
        ACSC_SAFETY_FAILURE		= 0x80000000,	// Others errors reasons.
        /// <summary>
        /// All Safety Controls.
        /// </summary>
        ACSC_ALL = 0xFFFFFFFF
    } // The enumerator of safety controls masks
}
