/*
 * Each property is recomputed from the stored stem and branch indices on every access.
 */
namespace ObviZo.Core;

/// <summary>一柱：天干 + 地支（以序号表示）。</summary>
public sealed record BaziPillar(int Stem, int Branch)
{
    public string Name => Ganzhi.Pair(Stem, Branch);
    public string Pinyin => Ganzhi.PairPinyin(Stem, Branch);
    public WuXing StemElement => Ganzhi.StemElement(Stem);
    public WuXing BranchElement => Ganzhi.BranchElement(Branch);
}
