/*
 * Holds a table of named integer error codes and three static helpers over it. GetErrorName turns
 * a number back into the matching constant's name by scanning the class's public fields through
 * reflection, and returns an empty string for any number that has no constant. Succeeded and
 * Failed only compare against SUCCESS, so they accept any integer, listed or not. The values rise
 * strictly from 0 to 1173 with gaps, so each listed value maps to exactly one name.
 */
using System;

namespace Gardalia.Mac {
	public class WinError {

		/// <summary>
		/// GetErrorName(0) returns "SUCCESS"; Succeeded and Failed at the end of the class compare
		/// against this constant by value.
		/// </summary>
		public const Int32 SUCCESS = 0;

		public const Int32 INVALID_FUNCTION = 1;

		public const Int32 FILE_NOT_FOUND = 2;

		public const Int32 PATH_NOT_FOUND = 3;

		public const Int32 TOO_MANY_OPEN_FILES = 4;

		public const Int32 ACCESS_DENIED = 5;

		public const Int32 INVALID_HANDLE = 6;

		public const Int32 ARENA_TRASHED = 7;

		public const Int32 NOT_ENOUGH_MEMORY = 8;

		public const Int32 INVALID_BLOCK = 9;

		public const Int32 BAD_ENVIRONMENT = 10;

		public const Int32 BAD_FORMAT = 11;

		public const Int32 INVALID_ACCESS = 12;

		public const Int32 INVALID_DATA = 13;

		public const Int32 OUTOFMEMORY = 14;

		public const Int32 INVALID_DRIVE = 15;

		public const Int32 CURRENT_DIRECTORY = 16;

		public const Int32 NOT_SAME_DEVICE = 17;

		public const Int32 NO_MORE_FILES = 18;

		public const Int32 WRITE_PROTECT = 19;

		public const Int32 BAD_UNIT = 20;

		public const Int32 NOT_READY = 21;

		public const Int32 BAD_COMMAND = 22;

		public const Int32 CRC = 23;

		public const Int32 BAD_LENGTH = 24;

		public const Int32 SEEK = 25;

		public const Int32 NOT_DOS_DISK = 26;

		public const Int32 SECTOR_NOT_FOUND = 27;

		public const Int32 OUT_OF_PAPER = 28;

		public const Int32 WRITE_FAULT = 29;

		public const Int32 READ_FAULT = 30;

		public const Int32 GEN_FAILURE = 31;

		public const Int32 SHARING_VIOLATION = 32;

		public const Int32 LOCK_VIOLATION = 33;

		public const Int32 WRONG_DISK = 34;

		/// <summary>
		/// No constant holds 35, so GetErrorName(35) returns string.Empty, while Failed(35) is
		/// still true because Failed does not consult the table.
		/// </summary>
		public const Int32 SHARING_BUFFER_EXCEEDED = 36;

		/// <summary>
		/// 37 is unlisted as well; the next two codes are 38 and 39.
		/// </summary>
		public const Int32 HANDLE_EOF = 38;

		public const Int32 HANDLE_DISK_FULL = 39;

		/// <summary>
		/// Values 40 through 49 have no constant; the numbering picks up again at 50 and runs
		/// without gaps to 72.
		/// </summary>
		public const Int32 NOT_SUPPORTED = 50;

		public const Int32 REM_NOT_LIST = 51;

		public const Int32 DUP_NAME = 52;

		public const Int32 BAD_NETPATH = 53;

		public const Int32 NETWORK_BUSY = 54;

		public const Int32 DEV_NOT_EXIST = 55;

		public const Int32 TOO_MANY_CMDS = 56;

		public const Int32 ADAP_HDW_ERR = 57;

		public const Int32 BAD_NET_RESP = 58;

		public const Int32 UNEXP_NET_ERR = 59;

		public const Int32 BAD_REM_ADAP = 60;

		public const Int32 PRINTQ_FULL = 61;

		public const Int32 NO_SPOOL_SPACE = 62;

		public const Int32 PRINT_CANCELLED = 63;

		public const Int32 NETNAME_DELETED = 64;

		public const Int32 NETWORK_ACCESS_DENIED = 65;

		public const Int32 BAD_DEV_TYPE = 66;

		public const Int32 BAD_NET_NAME = 67;

		public const Int32 TOO_MANY_NAMES = 68;

		public const Int32 TOO_MANY_SESS = 69;

		public const Int32 SHARING_PAUSED = 70;

		public const Int32 REQ_NOT_ACCEP = 71;

		public const Int32 REDIR_PAUSED = 72;

		/// <summary>
		/// 73 through 79 are unlisted, and 81 is skipped too, so CANNOT_MAKE follows FILE_EXISTS at
		/// 82.
		/// </summary>
		public const Int32 FILE_EXISTS = 80;

		public const Int32 CANNOT_MAKE = 82;

		public const Int32 FAIL_I24 = 83;

		public const Int32 OUT_OF_STRUCTURES = 84;

		public const Int32 ALREADY_ASSIGNED = 85;

		public const Int32 INVALID_PASSWORD = 86;

		public const Int32 INVALID_PARAMETER = 87;

		public const Int32 NET_WRITE_FAULT = 88;

		public const Int32 NO_PROC_SLOTS = 89;

		/// <summary>
		/// Nothing is defined from 90 to 99; this block starts a run that is continuous from 100 to
		/// 114.
		/// </summary>
		public const Int32 TOO_MANY_SEMAPHORES = 100;

		public const Int32 EXCL_SEM_ALREADY_OWNED = 101;

		public const Int32 SEM_IS_SET = 102;

		public const Int32 TOO_MANY_SEM_REQUESTS = 103;

		public const Int32 INVALID_AT_INTERRUPT_TIME = 104;

		public const Int32 SEM_OWNER_DIED = 105;

		public const Int32 SEM_USER_LIMIT = 106;

		public const Int32 DISK_CHANGE = 107;

		public const Int32 DRIVE_LOCKED = 108;

		public const Int32 BROKEN_PIPE = 109;

		public const Int32 OPEN_FAILED = 110;

		public const Int32 BUFFER_OVERFLOW = 111;

		public const Int32 DISK_FULL = 112;

		public const Int32 NO_MORE_SEARCH_HANDLES = 113;

		public const Int32 INVALID_TARGET_HANDLE = 114;

		/// <summary>
		/// 115 and 116 are absent; from 117 the values run contiguously up to 162.
		/// </summary>
		public const Int32 INVALID_CATEGORY = 117;

		public const Int32 INVALID_VERIFY_SWITCH = 118;

		public const Int32 BAD_DRIVER_LEVEL = 119;

		public const Int32 CALL_NOT_IMPLEMENTED = 120;

		public const Int32 SEM_TIMEOUT = 121;

		public const Int32 INSUFFICIENT_BUFFER = 122;

		public const Int32 INVALID_NAME = 123;

		public const Int32 INVALID_LEVEL = 124;

		public const Int32 NO_VOLUME_LABEL = 125;

		public const Int32 MOD_NOT_FOUND = 126;

		public const Int32 PROC_NOT_FOUND = 127;

		public const Int32 WAIT_NO_CHILDREN = 128;

		public const Int32 CHILD_NOT_COMPLETE = 129;

		public const Int32 DIRECT_ACCESS_HANDLE = 130;

		public const Int32 NEGATIVE_SEEK = 131;

		public const Int32 SEEK_ON_DEVICE = 132;

		public const Int32 IS_JOIN_TARGET = 133;

		public const Int32 IS_JOINED = 134;

		public const Int32 IS_SUBSTED = 135;

		public const Int32 NOT_JOINED = 136;

		public const Int32 NOT_SUBSTED = 137;

		public const Int32 JOIN_TO_JOIN = 138;

		public const Int32 SUBST_TO_SUBST = 139;

		public const Int32 JOIN_TO_SUBST = 140;

		public const Int32 SUBST_TO_JOIN = 141;

		public const Int32 BUSY_DRIVE = 142;

		public const Int32 SAME_DRIVE = 143;

		public const Int32 DIR_NOT_ROOT = 144;

		public const Int32 DIR_NOT_EMPTY = 145;

		public const Int32 IS_SUBST_PATH = 146;

		public const Int32 IS_JOIN_PATH = 147;

		public const Int32 PATH_BUSY = 148;

		public const Int32 IS_SUBST_TARGET = 149;

		public const Int32 SYSTEM_TRACE = 150;

		public const Int32 INVALID_EVENT_COUNT = 151;

		public const Int32 TOO_MANY_MUXWAITERS = 152;

		public const Int32 INVALID_LIST_FORMAT = 153;

		/// <summary>
		/// GetErrorName returns the field name exactly as spelled, so GetErrorName(154) yields
		/// "LABEL_TOO_Int32".
		/// </summary>
		public const Int32 LABEL_TOO_Int32 = 154;

		public const Int32 TOO_MANY_TCBS = 155;

		public const Int32 SIGNAL_REFUSED = 156;

		public const Int32 DISCARDED = 157;

		public const Int32 NOT_LOCKED = 158;

		public const Int32 BAD_THREADID_ADDR = 159;

		public const Int32 BAD_ARGUMENTS = 160;

		public const Int32 BAD_PATHNAME = 161;

		public const Int32 SIGNAL_PENDING = 162;

		/// <summary>
		/// From here the codes thin out: 163, 165, 166, 168, 169, 171 and 172 have no constants and
		/// resolve to an empty name.
		/// </summary>
		public const Int32 MAX_THRDS_REACHED = 164;

		public const Int32 LOCK_FAILED = 167;

		public const Int32 BUSY = 170;

		public const Int32 CANCEL_VIOLATION = 173;

		public const Int32 ATOMIC_LOCKS_NOT_SUPPORTED = 174;

		/// <summary>
		/// 175 to 179 and 181 are unlisted, and 184 and 185 are skipped before INVALID_FLAG_NUMBER
		/// at 186.
		/// </summary>
		public const Int32 INVALID_SEGMENT_NUMBER = 180;

		public const Int32 INVALID_ORDINAL = 182;

		public const Int32 ALREADY_EXISTS = 183;

		public const Int32 INVALID_FLAG_NUMBER = 186;

		public const Int32 SEM_NOT_FOUND = 187;

		public const Int32 INVALID_STARTING_CODESEG = 188;

		public const Int32 INVALID_STACKSEG = 189;

		public const Int32 INVALID_MODULETYPE = 190;

		public const Int32 INVALID_EXE_SIGNATURE = 191;

		public const Int32 EXE_MARKED_INVALID = 192;

		public const Int32 BAD_EXE_FORMAT = 193;

		public const Int32 ITERATED_DATA_EXCEEDS_64k = 194;

		public const Int32 INVALID_MINALLOCSIZE = 195;

		public const Int32 DYNLINK_FROM_INVALID_RING = 196;

		public const Int32 IOPL_NOT_ENABLED = 197;

		public const Int32 INVALID_SEGDPL = 198;

		public const Int32 AUTODATASEG_EXCEEDS_64k = 199;

		public const Int32 RING2SEG_MUST_BE_MOVABLE = 200;

		public const Int32 RELOC_CHAIN_XEEDS_SEGLIM = 201;

		public const Int32 INFLOOP_IN_RELOC_CHAIN = 202;

		public const Int32 ENVVAR_NOT_FOUND = 203;

		/// <summary>
		/// 204 is unlisted, as are 211 and 213 a few entries further down.
		/// </summary>
		public const Int32 NO_SIGNAL_SENT = 205;

		public const Int32 FILENAME_EXCED_RANGE = 206;

		public const Int32 RING2_STACK_IN_USE = 207;

		/// <summary>
		/// As with 154, the name comes back verbatim: GetErrorName(208) gives
		/// "META_EXPANSION_TOO_Int32".
		/// </summary>
		public const Int32 META_EXPANSION_TOO_Int32 = 208;

		public const Int32 INVALID_SIGNAL_NUMBER = 209;

		public const Int32 THREAD_1_INACTIVE = 210;

		public const Int32 LOCKED = 212;

		public const Int32 TOO_MANY_MODULES = 214;

		public const Int32 NESTING_NOT_ALLOWED = 215;

		public const Int32 EXE_MACHINE_TYPE_MISMATCH = 216;

		public const Int32 EXE_CANNOT_MODIFY_SIGNED_BINARY = 217;

		public const Int32 EXE_CANNOT_MODIFY_STRONG_SIGNED_BINARY = 218;

		/// <summary>
		/// 219 through 229 have no constant; 230 to 234 form a short contiguous block.
		/// </summary>
		public const Int32 BAD_PIPE = 230;

		public const Int32 PIPE_BUSY = 231;

		public const Int32 NO_DATA = 232;

		public const Int32 PIPE_NOT_CONNECTED = 233;

		public const Int32 MORE_DATA = 234;

		/// <summary>
		/// 235 through 239 are unlisted, and after 240 the next value is 254.
		/// </summary>
		public const Int32 VC_DISCONNECTED = 240;

		public const Int32 INVALID_EA_NAME = 254;

		public const Int32 EA_LIST_INCONSISTENT = 255;

		/// <summary>
		/// 256 and 257 are unlisted, and so are 260 to 265 and 268 to 274 between the pairs that
		/// follow.
		/// </summary>
		public const Int32 WAIT_TIMEOUT = 258;

		public const Int32 NO_MORE_ITEMS = 259;

		public const Int32 CANNOT_COPY = 266;

		public const Int32 DIRECTORY = 267;

		public const Int32 EAS_DIDNT_FIT = 275;

		public const Int32 EA_FILE_CORRUPT = 276;

		public const Int32 EA_TABLE_FULL = 277;

		public const Int32 INVALID_EA_HANDLE = 278;

		/// <summary>
		/// 279 to 281, 283 to 287 and 289 to 297 all lack constants.
		/// </summary>
		public const Int32 EAS_NOT_SUPPORTED = 282;

		public const Int32 NOT_OWNER = 288;

		public const Int32 TOO_MANY_POSTS = 298;

		public const Int32 PARTIAL_COPY = 299;

		public const Int32 OPLOCK_NOT_GRANTED = 300;

		public const Int32 INVALID_OPLOCK_PROTOCOL = 301;

		public const Int32 DISK_TOO_FRAGMENTED = 302;

		public const Int32 DELETE_PENDING = 303;

		/// <summary>
		/// 304 to 316 resolve to an empty name, and 317 and 318 are followed by a large gap.
		/// </summary>
		public const Int32 MR_MID_NOT_FOUND = 317;

		public const Int32 SCOPE_NOT_FOUND = 318;

		/// <summary>
		/// Nothing is defined from 319 to 486 or from 488 to 533; each such number makes
		/// GetErrorName scan every field before returning string.Empty.
		/// </summary>
		public const Int32 INVALID_ADDRESS = 487;

		public const Int32 ARITHMETIC_OVERFLOW = 534;

		public const Int32 PIPE_CONNECTED = 535;

		public const Int32 PIPE_LISTENING = 536;

		/// <summary>
		/// 537 through 993 are unlisted; 994 to 999 are contiguous, 1000 is skipped, and 1001 to
		/// 1022 follow without gaps.
		/// </summary>
		public const Int32 EA_ACCESS_DENIED = 994;

		public const Int32 OPERATION_ABORTED = 995;

		public const Int32 IO_INCOMPLETE = 996;

		public const Int32 IO_PENDING = 997;

		public const Int32 NOACCESS = 998;

		public const Int32 SWAPERROR = 999;

		public const Int32 STACK_OVERFLOW = 1001;

		public const Int32 INVALID_MESSAGE = 1002;

		public const Int32 CAN_NOT_COMPLETE = 1003;

		public const Int32 INVALID_FLAGS = 1004;

		public const Int32 UNRECOGNIZED_VOLUME = 1005;

		public const Int32 FILE_INVALID = 1006;

		public const Int32 FULLSCREEN_MODE = 1007;

		public const Int32 NO_TOKEN = 1008;

		public const Int32 BADDB = 1009;

		public const Int32 BADKEY = 1010;

		public const Int32 CANTOPEN = 1011;

		public const Int32 CANTREAD = 1012;

		public const Int32 CANTWRITE = 1013;

		public const Int32 REGISTRY_RECOVERED = 1014;

		public const Int32 REGISTRY_CORRUPT = 1015;

		public const Int32 REGISTRY_IO_FAILED = 1016;

		public const Int32 NOT_REGISTRY_FILE = 1017;

		public const Int32 KEY_DELETED = 1018;

		public const Int32 NO_LOG_SPACE = 1019;

		public const Int32 KEY_HAS_CHILDREN = 1020;

		public const Int32 CHILD_MUST_BE_VOLATILE = 1021;

		public const Int32 NOTIFY_ENUM_DIR = 1022;

		/// <summary>
		/// 1023 through 1050 have no constant; 1051 to 1084 are contiguous.
		/// </summary>
		public const Int32 DEPENDENT_SERVICES_RUNNING = 1051;

		public const Int32 INVALID_SERVICE_CONTROL = 1052;

		public const Int32 SERVICE_REQUEST_TIMEOUT = 1053;

		public const Int32 SERVICE_NO_THREAD = 1054;

		public const Int32 SERVICE_DATABASE_LOCKED = 1055;

		public const Int32 SERVICE_ALREADY_RUNNING = 1056;

		public const Int32 INVALID_SERVICE_ACCOUNT = 1057;

		public const Int32 SERVICE_DISABLED = 1058;

		public const Int32 CIRCULAR_DEPENDENCY = 1059;

		public const Int32 SERVICE_DOES_NOT_EXIST = 1060;

		public const Int32 SERVICE_CANNOT_ACCEPT_CTRL = 1061;

		public const Int32 SERVICE_NOT_ACTIVE = 1062;

		public const Int32 FAILED_SERVICE_CONTROLLER_CONNECT = 1063;

		public const Int32 EXCEPTION_IN_SERVICE = 1064;

		public const Int32 DATABASE_DOES_NOT_EXIST = 1065;

		public const Int32 SERVICE_SPECIFIC_ERROR = 1066;

		public const Int32 PROCESS_ABORTED = 1067;

		public const Int32 SERVICE_DEPENDENCY_FAIL = 1068;

		public const Int32 SERVICE_LOGON_FAILED = 1069;

		public const Int32 SERVICE_START_HANG = 1070;

		public const Int32 INVALID_SERVICE_LOCK = 1071;

		public const Int32 SERVICE_MARKED_FOR_DELETE = 1072;

		public const Int32 SERVICE_EXISTS = 1073;

		public const Int32 ALREADY_RUNNING_LKG = 1074;

		public const Int32 SERVICE_DEPENDENCY_DELETED = 1075;

		public const Int32 BOOT_ALREADY_ACCEPTED = 1076;

		public const Int32 SERVICE_NEVER_STARTED = 1077;

		public const Int32 DUPLICATE_SERVICE_NAME = 1078;

		public const Int32 DIFFERENT_SERVICE_ACCOUNT = 1079;

		public const Int32 CANNOT_DETECT_DRIVER_FAILURE = 1080;

		public const Int32 CANNOT_DETECT_PROCESS_ABORT = 1081;

		public const Int32 NO_RECOVERY_PROGRAM = 1082;

		public const Int32 SERVICE_NOT_IN_EXE = 1083;

		public const Int32 NOT_SAFEBOOT_SERVICE = 1084;

		/// <summary>
		/// 1085 to 1099 are unlisted; the run from 1100 ends at 1132.
		/// </summary>
		public const Int32 END_OF_MEDIA = 1100;

		public const Int32 FILEMARK_DETECTED = 1101;

		public const Int32 BEGINNING_OF_MEDIA = 1102;

		public const Int32 SETMARK_DETECTED = 1103;

		public const Int32 NO_DATA_DETECTED = 1104;

		public const Int32 PARTITION_FAILURE = 1105;

		public const Int32 INVALID_BLOCK_LENGTH = 1106;

		public const Int32 DEVICE_NOT_PARTITIONED = 1107;

		public const Int32 UNABLE_TO_LOCK_MEDIA = 1108;

		public const Int32 UNABLE_TO_UNLOAD_MEDIA = 1109;

		public const Int32 MEDIA_CHANGED = 1110;

		public const Int32 BUS_RESET = 1111;

		public const Int32 NO_MEDIA_IN_DRIVE = 1112;

		public const Int32 NO_UNICODE_TRANSLATION = 1113;

		public const Int32 DLL_INIT_FAILED = 1114;

		public const Int32 SHUTDOWN_IN_PROGRESS = 1115;

		public const Int32 NO_SHUTDOWN_IN_PROGRESS = 1116;

		public const Int32 IO_DEVICE = 1117;

		public const Int32 SERIAL_NO_DEVICE = 1118;

		public const Int32 IRQ_BUSY = 1119;

		public const Int32 MORE_WRITES = 1120;

		public const Int32 COUNTER_TIMEOUT = 1121;

		public const Int32 FLOPPY_ID_MARK_NOT_FOUND = 1122;

		public const Int32 FLOPPY_WRONG_CYLINDER = 1123;

		public const Int32 FLOPPY_UNKNOWN_ERROR = 1124;

		public const Int32 FLOPPY_BAD_REGISTERS = 1125;

		public const Int32 DISK_RECALIBRATE_FAILED = 1126;

		public const Int32 DISK_OPERATION_FAILED = 1127;

		public const Int32 DISK_RESET_FAILED = 1128;

		public const Int32 EOM_OVERFLOW = 1129;

		public const Int32 NOT_ENOUGH_SERVER_MEMORY = 1130;

		public const Int32 POSSIBLE_DEADLOCK = 1131;

		public const Int32 MAPPED_ALIGNMENT = 1132;

		/// <summary>
		/// 1133 to 1139 and 1143 to 1149 are unlisted, and 1150 to 1173 then run without gaps.
		/// </summary>
		public const Int32 SET_POWER_STATE_VETOED = 1140;

		public const Int32 SET_POWER_STATE_FAILED = 1141;

		public const Int32 TOO_MANY_LINKS = 1142;

		public const Int32 OLD_WIN_VERSION = 1150;

		public const Int32 APP_WRONG_OS = 1151;

		public const Int32 SINGLE_INSTANCE_APP = 1152;

		public const Int32 RMODE_APP = 1153;

		public const Int32 INVALID_DLL = 1154;

		public const Int32 NO_ASSOCIATION = 1155;

		public const Int32 DDE_FAIL = 1156;

		public const Int32 DLL_NOT_FOUND = 1157;

		public const Int32 NO_MORE_USER_HANDLES = 1158;

		public const Int32 MESSAGE_SYNC_ONLY = 1159;

		public const Int32 SOURCE_ELEMENT_EMPTY = 1160;

		public const Int32 DESTINATION_ELEMENT_FULL = 1161;

		public const Int32 ILLEGAL_ELEMENT_ADDRESS = 1162;

		public const Int32 MAGAZINE_NOT_PRESENT = 1163;

		public const Int32 DEVICE_REINITIALIZATION_NEEDED = 1164;

		public const Int32 DEVICE_REQUIRES_CLEANING = 1165;

		public const Int32 DEVICE_DOOR_OPEN = 1166;

		public const Int32 DEVICE_NOT_CONNECTED = 1167;

		public const Int32 NOT_FOUND = 1168;

		public const Int32 NO_MATCH = 1169;

		public const Int32 SET_NOT_FOUND = 1170;

		public const Int32 POINT_NOT_FOUND = 1171;

		public const Int32 NO_TRACKING_SERVICE = 1172;

		/// <summary>
		/// 1173 is the largest value in the table, so GetErrorName returns string.Empty for
		/// anything above it.
		/// </summary>
		public const Int32 NO_VOLUME_ID = 1173;

		/// <summary>
		/// All the constants and helpers are static and are reached through the class name; this
		/// constructor sets nothing.
		/// </summary>
		public WinError() {
		}

		/// <summary>
		/// GetFields with no arguments returns the public fields, and every public field here is an
		/// Int32 constant, so GetValue(null) reads each one without an instance and the unboxing
		/// cast cannot fail. The scan walks the whole table on each call. Example: GetErrorName(5)
		/// returns "ACCESS_DENIED", while GetErrorName(-1) and GetErrorName(40) fall through to
		/// string.Empty.
		/// </summary>
		public static string GetErrorName(int result) {
			System.Reflection.FieldInfo[] fields = typeof(WinError).GetFields();
			foreach (System.Reflection.FieldInfo fi in fields) {
				// A match returns at once; since no two constants share a value, the first match
				// found is the only one.
				if ((int)fi.GetValue(null) == result) {
					return fi.Name;
				}
			}

			// Reached for negative numbers, numbers above 1173 and every gap in the table.
			return string.Empty;
		}

		/// <summary>
		/// Only zero counts as success; every other code, including all the failure constants
		/// above, does not.
		/// </summary>
		public static bool Succeeded(int result) {
			return result == SUCCESS;
		}

		/// <summary>
		/// This is the exact opposite of Succeeded: every nonzero result counts as failed.
		/// </summary>
		public static bool Failed(int result) {
			return result != SUCCESS;
		}
	}
}
