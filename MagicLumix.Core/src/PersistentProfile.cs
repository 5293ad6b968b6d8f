/*
 * The persistent (Standard) installation of one release: the three 128 KiB firmware blocks it
 * changes, the hashes of each block in every known storage state from 0 (original firmware) to 8
 * (complete installation), the steps that write and remove it and the blobs run in camera RAM for
 * them, all read from the bundled definition. IdentifyStorage reads the blocks over USB twice and
 * names the state they are in; VerifyStorage requires one state.
 */
using System.Text.Json;

namespace MagicLumix.Core;

/// <summary>Storage states: 0 the original firmware, 1 to 7 partly written, 8 complete.</summary>
public static class PersistentState
{
	public const int Original = 0, Complete = 8;
	/// <summary>Only the original firmware and a complete installation start the camera normally.</summary>
	public static bool HasBooted(int state) => state is Original or Complete;
	public static string Describe(int state) => state switch
	{
		Original => "the original firmware " + FirmwareVersion.V21.RawValue,
		Complete => "Pro mode (Standard installation)",
		> Original and < Complete => $"a partly written Pro mode installation (step {state} of {Complete})",
		_ => $"an unknown firmware state ({state})"
	};
}

public sealed class PersistentProfile
{
	/// <summary>Start addresses of the three blocks, each BlockBytes long, as PersistentPages allows them.</summary>
	public static readonly ulong[] Blocks = [0x02cc_0000, 0x0308_0000, 0x03aa_0000];
	public const int BlockBytes = 0x20000;
	/// <summary>One block in one state: its 32-bit FNV-1a (what the camera's verifier reports) and its SHA-256.</summary>
	public sealed record Block(uint Fnv, string Sha256);
	public sealed record StorageState(Block[] Blocks);
	/// <summary>
	/// One storage step run in camera RAM from the blob File, taking the blocks from state From to
	/// To; After is words 4 to 10 of the record the step must leave (see PersistentUninstaller.Validate).
	/// </summary>
	public sealed record Removal(string File, uint StepID, int From, int To, uint[] After);
	public sealed class DefinitionData
	{
		public List<FirmwareCheck> RamChecks { get; set; } = [];
		/// <summary>Loader name to the SHA-256 of the first 944 bytes of the loader region.</summary>
		public Dictionary<string, string> Adapters { get; set; } = [];
		/// <summary>Indexed by state number.</summary>
		public List<StorageState> States { get; set; } = [];
		public List<Removal> Install { get; set; } = [];
		public List<Removal> Removal { get; set; } = [];
	}
	public DefinitionData Definition { get; }
	public byte[] BlockVerifier { get; }
	public List<byte[]> InstallBlobs { get; }
	/// <summary>Same order as Definition.Removal.</summary>
	public List<byte[]> RemovalBlobs { get; }

	public PersistentProfile()
	{
		Func<string, byte[]> read = new FirmwareProfile().Resource;
		Definition = JsonSerializer.Deserialize<DefinitionData>(read("persistent.json"), FirmwareProfile.DefinitionOptions) ?? throw new CameraError("Missing bundled file: persistent.json");
		BlockVerifier = read("verify.bin");
		InstallBlobs = Definition.Install.Select(s => read(s.File)).ToList();
		RemovalBlobs = Definition.Removal.Select(s => read(s.File)).ToList();
	}
	public static string Describe(int state) => PersistentState.Describe(state);
	/// <summary>The state whose three block FNVs equal the given ones, or null.</summary>
	public int? State(uint[] fnvs)
	{
		int index = Definition.States.FindIndex(s => s.Blocks.Select(b => b.Fnv).SequenceEqual(fnvs));
		return index < 0 ? null : index;
	}
	/// <summary>Hashes the blocks once, saves the hashes and the matching state under name and returns that state, or null for none.</summary>
	int? Match(byte[][] blocks, Action<string, byte[]> save, string name)
	{
		var hashes = blocks.Select(Bytes.Sha256).ToArray();
		int index = Definition.States.FindIndex(s => s.Blocks.Select(b => b.Sha256).SequenceEqual(hashes));
		int? state = index < 0 ? null : index;
		save(name, Json.Sorted(new { State = state, Blocks = hashes }));
		return state;
	}
	/// <summary>
	/// Reads every block in full twice, 32 pages at a time, and requires both readings to agree;
	/// read takes a storage address and a page count.
	/// </summary>
	static byte[][] ReadBlocks(Func<ulong, int, byte[]> read, Action<string> progress, string message)
	{
		var first = new byte[Blocks.Length][];
		for (int pass = 0; pass < 2; pass++)
			for (int i = 0; i < Blocks.Length; i++)
			{
				progress($"{message} · block {i + 1}/{Blocks.Length}, reading {pass + 1}/2");
				var data = new List<byte>(BlockBytes);
				for (int offset = 0; offset < BlockBytes; offset += ServicePackets.PersistentPagesPerRead * 2048)
					data.AddRange(read(Blocks[i] + (ulong)offset, ServicePackets.PersistentPagesPerRead));
				if (data.Count != BlockBytes) throw new CameraError("Incomplete camera read");
				if (pass == 0) first[i] = data.ToArray();
				else if (!Bytes.Same(first[i], data.ToArray())) throw new CameraError($"The two readings of firmware block {i + 1} differ");
			}
		return first;
	}
	/// <summary>Saves the hashes read under label + ".json" and returns the matching state, or null for none.</summary>
	public int? IdentifyStorage(Func<ulong, int, byte[]> read, Action<string, byte[]> save, Action<string> progress, string message, string label)
		=> Match(ReadBlocks(read, progress, message), save, label + ".json");
	/// <summary>
	/// Requires state 8 when installed, else state 0; before an installation the three blocks are
	/// saved first as the storage backup.
	/// </summary>
	public void VerifyStorage(bool installed, Func<ulong, int, byte[]> read, Action<string, byte[]> save, Action<string> progress)
	{
		var blocks = ReadBlocks(read, progress, installed ? "Verifying the installation in the stored firmware" : "Checking the stored firmware before installation");
		int? state = Match(blocks, save, installed ? "storage-after-install.json" : "storage-before-install.json");
		if (!installed) for (int i = 0; i < blocks.Length; i++) save($"storage-before-install-block{i}.bin", blocks[i]);
		if (state != (installed ? PersistentState.Complete : PersistentState.Original))
			throw new CameraError(installed ? "The stored firmware does not read as a complete Pro mode installation" : "The stored firmware is not the original S9 " + FirmwareVersion.V21.RawValue + " firmware");
	}
}
