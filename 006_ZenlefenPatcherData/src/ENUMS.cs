/*
 * Defines two enums: ordered steps of a new user's install-and-first-play progress, and bit flags
 * describing a version's attributes.
 */
using System;

namespace Zenlefen.Patcher.Data
{
	[Serializable]
	public enum NEWUSER_STEP
	{
		NONE,
		MSI,
		START_LAUNCHER,
		GAME_START_DOWNLOAD,
		GAME_DOWNLOAD_IN_PROGRESS,
		GAME_FINISH_DOWNLOAD,
		GAME_FINISH_INSTALL,
		PREREQS_STARTED,
		REREQS_FINISHED,
		PLAY_PRESSED,
		DONE_MATCH_ENTERED,
		DONE_MATCH_PLUS_2ND_PLAY_PRESSED,
		/// <summary>
		/// Boot progress starts at 100, so the next members count up to 117, apart from the earlier
		/// steps 0 to 11.
		/// </summary>
		GAME_BOOT_PROGRESS_0 = 100,
		GAME_BOOT_PROGRESS_1,
		GAME_BOOT_PROGRESS_2,
		GAME_BOOT_PROGRESS_3,
		GAME_BOOT_PROGRESS_4,
		GAME_BOOT_PROGRESS_5,
		GAME_BOOT_PROGRESS_6,
		GAME_BOOT_PROGRESS_7,
		GAME_BOOT_PROGRESS_8,
		GAME_BOOT_PROGRESS_9,
		GAME_BOOT_PROGRESS_10,
		GAME_BOOT_PROGRESS_11,
		GAME_BOOT_PROGRESS_12,
		GAME_BOOT_PROGRESS_13,
		GAME_BOOT_PROGRESS_14,
		GAME_BOOT_PROGRESS_15,
		GAME_BOOT_PROGRESS_16,
		GAME_BOOT_PROGRESS_17,
		/// <summary>
		/// 999 sits outside both numbered ranges.
		/// </summary>
		UNKNOWN_BACKWARDS_COMPATIBLE = 999
	}

	/// <summary>
	/// Each member is a single bit, so values combine with OR; LIVE | RUNNABLE is 0x81.
	/// </summary>
	[Flags]
	public enum VERSIONTYPE
	{
		LIVE = 0x1,
		ON_DECK = 0x2,
		PATCH = 0x4,
		NEW_INSTALL = 0x8,
		OLDEST = 0x10,
		NEWEST = 0x20,
		RUNNABLE = 0x80,
		IMPORTED = 0x100,
		EFFECTIVE_NOW = 0x200,
		NON_TEST_ENABLED = 0x400
	}
}
