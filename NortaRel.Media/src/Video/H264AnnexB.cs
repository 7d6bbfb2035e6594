/*
 * Scans H.264 Annex B byte ranges for start codes (00 00 01 or 00 00 00 01) and classifies each
 * NAL unit by the low five bits of its first header byte. Both methods share the same read-only
 * scanning loop and differ only in which NAL types end the scan with true.
 */
namespace NortaRel.Media.Video;

internal static class H264AnnexB
{
    /// <summary>
    /// Returns true only once an SPS (type 7), a PPS (type 8) and an IDR slice (type 5) have all
    /// been seen somewhere in the range, in any order. For example, 00 00 00 01 67 … 00 00 01 68 …
    /// 00 00 01 65 gives types 7, 8 and 5, so it returns true at the third start code.
    /// </summary>
    internal static bool ContainsCompleteRecoveryIdr(
        byte[] data,
        int offset,
        int length)
    {
        bool sps = false;
        bool pps = false;
        bool idr = false;
        int end = offset + length;

        // The loop needs at least four bytes from position, so a range of three bytes or fewer
        // returns false without reading anything.
        for (int position = offset; position + 3 < end; position++)
        {
            if (data[position] != 0 || data[position + 1] != 0)
            {
                continue;
            }

            int nalStart;
            if (data[position + 2] == 0x01)
            {
                nalStart = position + 3;
            }
            else if (data[position + 2] == 0x00 &&
                     position + 4 < end &&
                     data[position + 3] == 0x01)
            {
                nalStart = position + 4;
            }
            else
            {
                continue;
            }

            // A start code in the last bytes of the range has no header byte after it, so scanning
            // stops there.
            if (nalStart >= end)
            {
                break;
            }

            int nalType = data[nalStart] & 0x1F;
            sps |= nalType == 7;
            pps |= nalType == 8;
            idr |= nalType == 5;
            if (sps && pps && idr)
            {
                return true;
            }

            // Resuming at the NAL header skips the start code just matched; the loop increment
            // then moves past the header byte.
            position = nalStart;
        }

        return false;
    }

    /// <summary>
    /// Returns true at the first IDR slice (type 5) or SPS (type 7). Unlike
    /// ContainsCompleteRecoveryIdr, it does not need a PPS or all parameter sets together.
    /// </summary>
    internal static bool ContainsKeyframeNal(
        byte[] data,
        int offset,
        int length)
    {
        int end = offset + length;

        for (int position = offset; position + 3 < end; position++)
        {
            if (data[position] != 0 || data[position + 1] != 0)
            {
                continue;
            }

            int nalStart;
            if (data[position + 2] == 0x01)
            {
                nalStart = position + 3;
            }
            else if (data[position + 2] == 0x00 &&
                     position + 4 < end &&
                     data[position + 3] == 0x01)
            {
                nalStart = position + 4;
            }
            else
            {
                continue;
            }

            if (nalStart >= end)
            {
                break;
            }

            int nalType = data[nalStart] & 0x1F;
            if (nalType is 5 or 7)
            {
                return true;
            }

            position = nalStart;
        }

        return false;
    }
}
