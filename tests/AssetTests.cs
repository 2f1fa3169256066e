/*
 * Two checks on the asset layer. The first test loads every texture name taken from the block
 * palette, resource items, tool tiers and the fixed effect frame series, plus every block atlas,
 * mob visual and mob sound. It then requires that the session log holds no error entry. The second
 * test writes a two-channel stream through the exporter, reads it back, and requires that broken
 * streams are refused.
 */
using System;
using System.IO;
using System.Linq;
using MineKnuckle;
using UnityEngine;
using Xunit;

public class AssetTests
{
    [Fact]
    public void EveryNamedTextureAndSoundLoadsThroughTheAssetClasses()
    {
        Session.Start();
        var kinds = Enum.GetValues(typeof(BlockKind)).Cast<BlockKind>().ToList();
        var names = BlockPalette.TextureNames.Concat(kinds.Select(BlockPalette.TopTexture))
            .Concat(ResourceItems.All.Select(item => item.Texture)).Concat(ToolTiers.All.Select(tier => ToolTiers.Texture(tier.Id)))
            .Concat(Enumerable.Range(0, 10).Select(i => "destroy_stage_" + i)).Concat(new[] { "fire_0", "fire_1" })
            .Concat(Enumerable.Range(0, 16).Select(i => "explosion_" + i)).Concat(Enumerable.Range(0, 8).Select(i => "generic_" + i));
        foreach (string name in names.Distinct()) Assert.NotNull(MinecraftAssets.Texture(name));
        foreach (BlockKind kind in kinds) Assert.NotNull(MinecraftAssets.BlockAtlas(kind));
        var parent = new GameObject("skins").transform;
        foreach (LuckyMobKind kind in Enum.GetValues(typeof(LuckyMobKind)))
            Assert.NotNull(LuckyMobVisual.Create(parent, kind, 1f));
        // These sounds are only played, so a clip that fails to load shows up only through the log
        // check below.
        foreach (var clip in LuckyMobAudioCatalog.Entries.Values.SelectMany(clips => clips))
            MinecraftAudio.Creature(clip.Asset, Vector3.zero, 1f, 1f);
        Assert.DoesNotContain("[Error", Session.Log.ToString());
    }

    [Fact]
    public void WaveReaderReadsTheExportFormatAndRefusesBrokenStreams()
    {
        var memory = new MemoryStream();
        using (var writer = new BinaryWriter(memory, System.Text.Encoding.ASCII, true))
        {
            WaveExport.Header(writer, 2, 2, 22050);
            WaveExport.Samples(writer, new[] { 0f, 1f, -1f, 0.5f });
        }
        memory.Position = 0;
        PcmWave wave = PcmWave.Read(memory);
        Assert.Equal(2, wave.Channels);
        Assert.Equal(22050, wave.Rate);
        // The samples are compared after rounding to three decimals, so the round trip only has to
        // hold to that precision.
        Assert.Equal(new[] { 0f, 1f, -1f, 0.5f }, wave.Samples.Select(s => (float)Math.Round(s, 3)));

        // Both a copy cut to its first 30 bytes and a copy whose first byte is replaced must be
        // refused rather than read.
        byte[] bytes = memory.ToArray();
        Assert.Throws<InvalidDataException>(() => PcmWave.Read(new MemoryStream(bytes, 0, 30)));
        bytes[0] = (byte)'X';
        Assert.Throws<InvalidDataException>(() => PcmWave.Read(new MemoryStream(bytes)));
    }
}
