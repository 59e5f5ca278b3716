using System.Globalization;
using Outreach.Protocol.Framing;

namespace Outreach.Protocol.Downlink;

/// <summary>
/// Byte builder for the workstation's acknowledgement of received records.
/// </summary>
public static class OutreachAck
{
    /// <summary>The acknowledgement's length in bytes for record numbers up to
    /// <see cref="MaxPaddedRecordNo"/>.</summary>
    public const int StandardLength = 11;

    /// <summary>The largest record number whose acknowledgement is
    /// <see cref="StandardLength"/> bytes long - see <see cref="TryWrite"/>.</summary>
    public const uint MaxPaddedRecordNo = 9999999;

    /// <summary>The workstation -> relay acknowledgement of record
    /// reception: <c>OK</c>, the record number zero-padded to seven digits
    /// (more when the number needs them), then CRLF. False when
    /// <paramref name="destination"/> is too short.</summary>
    public static bool TryWrite(
        Span<byte> destination, uint lastRecordNo, out int written)
    {
        written = 0;
        // Padding only widens the number. For example, 42 gives "0000042" and an 11-byte ack,
        // while 10000000 keeps its 8 digits and gives 12 bytes.
        string no = lastRecordNo.ToString(CultureInfo.InvariantCulture).PadLeft(7, '0');
        int length = 2 + no.Length + 2; // OK + record number + CRLF
        // On a short destination nothing is written and written stays 0.
        if (destination.Length < length)
        {
            return false;
        }

        destination[0] = (byte)'O';
        destination[1] = (byte)'K';
        for (int i = 0; i < no.Length; i++)
        {
            destination[2 + i] = (byte)no[i];
        }

        destination[2 + no.Length] = OutreachFramer.Cr;
        destination[3 + no.Length] = OutreachFramer.Lf;
        written = length;
        return true;
    }
}
