/*
 * Raw file for prediction output, adding readers for the analysis version list in the header and a
 * chunked frame iterator. It also builds index tables for reusing stored values block by block and
 * checks whether existing output matches a source file's shape.
 */
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.Util.Raw;

public class PredictionRawFile : RawFile
{
    public PredictionRawFile(string rawFile) : base(rawFile)
    {
    }

    /// <summary>
    /// Each "analyse versions" entry is split on ':' and its first two parts become Uid and
    /// Version; the reuse flag is ignored, and a duplicate Uid makes Dictionary.Add throw.
    /// </summary>
    public Dictionary<string, string> GetAnalyseVersions()
    {
        var versions = new Dictionary<string, string>();
        var rtHdrParser = new RtHdrParser(HeaderFile);
        if (rtHdrParser.Contains("analyse versions"))
        {
            var value = rtHdrParser.GetArray("analyse versions");
            foreach (var line in value)
            {
                var split = line.Split(":");
                if (split.Length >= 2)
                {
                    versions.Add(split[0], split[1]);
                }
            }
        }

        return versions;
    }

    public FrameIterator CreateFrameIterator(int chunks)
    {
        return new FrameIterator(File, ReadHeader(), chunks: chunks);
    }

    /// <summary>
    /// For each block, lists flat indices into a band-major frame (band times line width plus
    /// column) for bands whose names start with the analysis Uid. Example: line width 100, matching
    /// bands 2 and 3, block offset 40: column 0 gives 240 and 340, column 1 gives 241 and 341.
    /// </summary>
    public int[][] GetReuseBlocks(Analyse analyse, int blocks)
    {
        var header = ReadHeader();
        var bandNames = header.BandNames;

        var block = new RtFrame(new BlockLayout(header.LineWidth, blocks), new BandCount(1), header.LineWidth,
            bandNames);

        var valueIndexList = new List<int>();

        for (var index = 0; index < bandNames.Count; index++)
        {
            if (bandNames[index].StartsWith(analyse.Uid))
            {
                valueIndexList.Add(index);
            }
        }

        var lineWidth = header.LineWidth.Value;
        var result = new int[blocks][];
        for (var i = 0; i < blocks; i++)
        {
            var floatMatrix = block.GetFloatMatrix(new BlockIndex(i));

            var columns = floatMatrix.Columns;
            var columnOffset = block.GetBlockLayout().GetColumnOffsetFor(new BlockIndex(i));

            result[i] = new int[valueIndexList.Count * columns];
            var counter = 0;
            for (var column = 0; column < columns; column++)
            {
                foreach (var bandIndex in valueIndexList)
                {
                    result[i][counter++] = bandIndex * lineWidth + columnOffset.Index + column;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// True only if this file exists and its line width and frame count equal the source's; band
    /// count is not compared.
    /// </summary>
    public bool CanResuse(RawFile rawFile)
    {
        if (Exists)
        {
            var srcHeader = rawFile.ReadHeader();
            var header = ReadHeader();
            if (srcHeader.LineWidth.Value == header.LineWidth.Value &&
                srcHeader.FrameCount.Value == header.FrameCount.Value)
            {
                return true;
            }
        }

        return false;
    }
}
