/*
 * Measures how long a host name takes to resolve, either through the operating system's resolver
 * (Dns.GetHostAddressesAsync) or by building one DNS query packet by hand, sending it over UDP to
 * port 53 of a given resolver and parsing the reply. Both public methods check their input, link
 * the caller's token to a per-call timeout, time the attempt with a Stopwatch and record timeouts,
 * socket errors and parse errors in the returned DnsTestResult. A cancellation from the caller's
 * own token is rethrown. BuildQuery, ParseResponse and SkipName share big-endian helpers that move
 * a ref offset forward, and EnsureAvailable checks each read so that a short or malformed packet
 * raises InvalidOperationException.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace VelnoNix.Diagnostics;

/// <summary>
/// Resolves DNS names through the Windows configured servers or through a direct UDP/53 query.
/// Direct queries intentionally avoid Windows DNS Client and HOSTS lookup behaviour, so an answer can
/// be attributed to the named public resolver rather than to a local cache or administrative override.
/// </summary>
public sealed class DnsTestService
{
    /// <summary>
    /// Resolves through the OS resolver, so local caches and hosts-file entries can shape the
    /// answer; Success means at least one distinct address came back.
    /// </summary>
    public async Task<DnsTestResult> ResolveWithSystemDnsAsync(
        string host,
        int timeoutMs,
        CancellationToken cancellationToken)
    {
        var result = new DnsTestResult
        {
            TestType = "System DNS",
            ResolverName = "Windows configured DNS",
            ResolverAddress = "System",
            Host = host
        };

        // These early returns leave Success false, ResolutionTimeMs at 0 and ResponseCode empty,
        // so a rejected input can be told apart from a lookup that was attempted.
        if (string.IsNullOrWhiteSpace(host))
        {
            result.Error = "Host name is empty.";
            return result;
        }

        if (IPAddress.TryParse(host, out _))
        {
            result.Error = "Numeric IP address does not require DNS resolution.";
            return result;
        }

        // The linked source fires when the caller cancels or when timeoutMs passes; the catch
        // filters below check the caller's token to tell these two cases apart.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(TimeSpan.FromMilliseconds(timeoutMs));

        // Started only after validation, so the measured time covers the lookup alone.
        Stopwatch stopwatch = Stopwatch.StartNew();

        try
        {
            IPAddress[] addresses = await Dns.GetHostAddressesAsync(host, timeoutSource.Token);

            stopwatch.Stop();

            result.ResolutionTimeMs = stopwatch.ElapsedMilliseconds;
            // Duplicate addresses collapse to one entry, e.g. the same IPv4 address returned twice
            // is listed once.
            result.ResolvedAddresses = addresses
                .Select(address => address.ToString())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            result.Success = result.ResolvedAddresses.Count > 0;
            result.ResponseCode = result.Success ? "NoError" : "No addresses";

            if (!result.Success)
            {
                result.Error = "System DNS returned no addresses.";
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the timeout fired while the caller's token is still uncancelled,
            // so it is reported as a timeout instead of being rethrown.
            stopwatch.Stop();

            result.ResolutionTimeMs = stopwatch.ElapsedMilliseconds;
            result.ResponseCode = "Timeout";
            result.Error = $"System DNS did not respond within {timeoutMs} ms.";
        }
        catch (SocketException exception)
        {
            stopwatch.Stop();

            result.ResolutionTimeMs = stopwatch.ElapsedMilliseconds;
            // The SocketError enum name becomes the response code, for example "HostNotFound".
            result.ResponseCode = exception.SocketErrorCode.ToString();
            result.Error = exception.Message;
        }
        catch (OperationCanceledException)
        {
            // Cancellation by the caller is rethrown so the calling run can stop as a whole.
            throw;
        }
        catch (Exception exception)
        {
            stopwatch.Stop();

            result.ResolutionTimeMs = stopwatch.ElapsedMilliseconds;
            result.ResponseCode = "Error";
            result.Error = exception.Message;
        }

        return result;
    }

    /// <summary>
    /// Sends one A-record query to resolverAddress:53 and waits for one datagram, with no retry;
    /// Success needs an untruncated NoError reply holding at least one A or AAAA address.
    /// </summary>
    public async Task<DnsTestResult> QueryResolverAsync(
        string host,
        string resolverName,
        string resolverAddress,
        int timeoutMs,
        CancellationToken cancellationToken)
    {
        var result = new DnsTestResult
        {
            TestType = "Direct resolver",
            ResolverName = resolverName,
            ResolverAddress = resolverAddress,
            Host = host
        };

        if (string.IsNullOrWhiteSpace(host))
        {
            result.Error = "Host name is empty.";
            return result;
        }

        if (IPAddress.TryParse(host, out _))
        {
            result.Error = "Numeric IP address does not require DNS resolution.";
            return result;
        }

        // The resolver must be a literal IP; its AddressFamily later picks an IPv4 or IPv6 socket.
        if (!IPAddress.TryParse(resolverAddress, out var resolver))
        {
            result.Error = "Resolver address is not a valid IP address.";
            return result;
        }

        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(TimeSpan.FromMilliseconds(timeoutMs));

        // The upper bound of GetInt32 is exclusive, so ushort.MaxValue + 1 lets the ID take any
        // value from 0 to 65535; ParseResponse rejects a reply that carries any other ID.
        ushort transactionId = (ushort)RandomNumberGenerator.GetInt32(0, ushort.MaxValue + 1);
        byte[] query = BuildQuery(transactionId, host);
        var endpoint = new IPEndPoint(resolver, 53);
        // The timing covers socket creation, the send and the receive; parsing runs after the
        // stopwatch stops.
        Stopwatch stopwatch = Stopwatch.StartNew();

        try
        {
            using var udpClient = new UdpClient(resolver.AddressFamily);
            await udpClient.SendAsync(query.AsMemory(), endpoint, timeoutSource.Token);

            UdpReceiveResult receiveResult = await udpClient.ReceiveAsync(timeoutSource.Token);
            stopwatch.Stop();
            result.ResolutionTimeMs = stopwatch.ElapsedMilliseconds;

            // A malformed reply or one with the wrong ID throws InvalidOperationException here,
            // and the general catch records it as ResponseCode "Error".
            ParsedDnsResponse response = ParseResponse(receiveResult.Buffer, transactionId);
            result.ResponseCode = response.ResponseCode;
            result.ResolvedAddresses = response.Addresses.Distinct(
                StringComparer.OrdinalIgnoreCase).ToList();

            // A truncated reply keeps whatever addresses were parsed but stays unsuccessful.
            if (response.IsTruncated)
            {
                result.Error = "DNS response was truncated.";
                return result;
            }

            // For example, RCODE 3 gives Error "Resolver returned NameError." and Success false.
            if (!response.ResponseCode.Equals(
                    "NoError",
                    StringComparison.OrdinalIgnoreCase))
            {
                result.Error = $"Resolver returned {response.ResponseCode}.";
                return result;
            }

            result.Success = result.ResolvedAddresses.Count > 0;

            if (!result.Success)
            {
                result.Error = "Resolver returned no A or AAAA records.";
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            stopwatch.Stop();
            result.ResolutionTimeMs = stopwatch.ElapsedMilliseconds;
            result.ResponseCode = "Timeout";
            result.Error = $"Resolver did not respond within {timeoutMs} ms.";
        }
        catch (SocketException exception)
        {
            stopwatch.Stop();
            result.ResolutionTimeMs = stopwatch.ElapsedMilliseconds;
            result.ResponseCode = exception.SocketErrorCode.ToString();
            result.Error = exception.Message;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            stopwatch.Stop();
            result.ResolutionTimeMs = stopwatch.ElapsedMilliseconds;
            result.ResponseCode = "Error";
            result.Error = exception.Message;
        }

        return result;
    }

    /// <summary>
    /// Builds a 12-byte header (ID, flags, one question, three zero counts), then the name as
    /// length-prefixed labels ending in a zero byte, then type 1 and class 1. For example
    /// "example.com." becomes 7 "example" 3 "com" 0, giving 12 + 13 + 4 = 29 bytes.
    /// </summary>
    private static byte[] BuildQuery(ushort transactionId, string host)
    {
        using var stream = new MemoryStream();
        WriteUInt16(stream, transactionId);
        WriteUInt16(stream, 0x0100); // standard query, recursion desired
        WriteUInt16(stream, 1);      // one question
        // The answer, authority and additional counts are zero in a query.
        WriteUInt16(stream, 0);
        WriteUInt16(stream, 0);
        WriteUInt16(stream, 0);

        // Removing the trailing dot keeps a fully qualified name from producing an empty last
        // label; an empty label elsewhere, as in "a..b", throws.
        foreach (string label in host.Trim().TrimEnd('.').Split('.'))
        {
            byte[] labelBytes = Encoding.ASCII.GetBytes(label);
            // A single length byte carries each label, and values with the top two bits set are
            // used for compression pointers, so labels are limited to 63 bytes.
            if (labelBytes.Length == 0 || labelBytes.Length > 63)
            {
                throw new ArgumentException("Host contains an invalid DNS label.", nameof(host));
            }

            stream.WriteByte((byte)labelBytes.Length);
            stream.Write(labelBytes, 0, labelBytes.Length);
        }

        // The zero-length root label ends the name.
        stream.WriteByte(0);
        WriteUInt16(stream, 1); // A record
        WriteUInt16(stream, 1); // IN class
        return stream.ToArray();
    }

    /// <summary>
    /// Walks the whole packet and collects IN-class A and AAAA records from the answer section;
    /// the authority and additional sections are skipped.
    /// </summary>
    private static ParsedDnsResponse ParseResponse(byte[] buffer, ushort expectedTransactionId)
    {
        // Twelve bytes is the fixed DNS header size.
        if (buffer.Length < 12)
        {
            throw new InvalidOperationException("DNS response is shorter than the DNS header.");
        }

        int offset = 0;
        ushort transactionId = ReadUInt16(buffer, ref offset);

        if (transactionId != expectedTransactionId)
        {
            throw new InvalidOperationException("DNS response transaction ID does not match the query.");
        }

        ushort flags = ReadUInt16(buffer, ref offset);
        ushort questions = ReadUInt16(buffer, ref offset);
        ushort answers = ReadUInt16(buffer, ref offset);
        ushort authorityCount = ReadUInt16(buffer, ref offset);
        ushort additionalCount = ReadUInt16(buffer, ref offset);

        // The top bit of the flags is the QR bit, which is set only in responses.
        bool isResponse = (flags & 0x8000) != 0;
        if (!isResponse)
        {
            throw new InvalidOperationException("Received DNS packet is not a response.");
        }

        // Each question entry is a name followed by 4 bytes of type and class, none of which are
        // needed here.
        for (int i = 0; i < questions; i++)
        {
            SkipName(buffer, ref offset);
            EnsureAvailable(buffer, offset, 4);
            offset += 4;
        }

        var addresses = new List<string>();
        // The sum of three ushort counts is at most 196605, so it fits in an int.
        int resourceRecords = answers + authorityCount + additionalCount;

        for (int i = 0; i < resourceRecords; i++)
        {
            SkipName(buffer, ref offset);
            // Ten bytes hold the type (2), class (2), TTL (4) and data length (2) that follow the
            // record name.
            EnsureAvailable(buffer, offset, 10);

            ushort type = ReadUInt16(buffer, ref offset);
            ushort recordClass = ReadUInt16(buffer, ref offset);
            offset += 4; // TTL
            ushort dataLength = ReadUInt16(buffer, ref offset);
            // The whole RDATA must fit in the buffer before it is read; records that are not
            // collected are passed over by the offset step below.
            EnsureAvailable(buffer, offset, dataLength);

            // Answer records are read by their type and length, so an address from an unrelated
            // name in the answer section is also collected.
            if (i < answers && recordClass == 1 && type == 1 && dataLength == 4)
            {
                // Type 1 with 4 bytes of data is an IPv4 address.
                addresses.Add(new IPAddress(buffer.AsSpan(offset, 4)).ToString());
            }
            else if (i < answers && recordClass == 1 && type == 28 && dataLength == 16)
            {
                // Type 28 with 16 bytes of data is an IPv6 address.
                addresses.Add(new IPAddress(buffer.AsSpan(offset, 16)).ToString());
            }

            offset += dataLength;
        }

        // The low four flag bits are the RCODE and 0x0200 is the TC bit; e.g. flags 0x8183 give a
        // response with NameError that is not truncated.
        return new ParsedDnsResponse
        {
            ResponseCode = GetResponseCode(flags & 0x000F),
            IsTruncated = (flags & 0x0200) != 0,
            Addresses = addresses
        };
    }

    /// <summary>
    /// Moves the offset past a name without decoding it: a zero byte ends the name, and a
    /// compression pointer takes two bytes and also ends it, because the target of the pointer is
    /// never followed.
    /// </summary>
    private static void SkipName(byte[] buffer, ref int offset)
    {
        int jumpCount = 0;

        while (true)
        {
            EnsureAvailable(buffer, offset, 1);
            byte length = buffer[offset++];

            if (length == 0)
            {
                return;
            }

            // For example, bytes C0 0C form a pointer, so two bytes are consumed and the name ends
            // here.
            if ((length & 0xC0) == 0xC0)
            {
                EnsureAvailable(buffer, offset, 1);
                offset++;
                return;
            }

            // Prefixes 01 and 10 in the top two bits are not handled, so they make the packet
            // fail.
            if ((length & 0xC0) != 0)
            {
                throw new InvalidOperationException("DNS name contains an unsupported label format.");
            }

            EnsureAvailable(buffer, offset, length);
            offset += length;

            // Only plain labels raise jumpCount; the limit of 128 bounds the loop on a crafted
            // packet.
            if (++jumpCount > 128)
            {
                throw new InvalidOperationException("DNS name contains too many labels.");
            }
        }
    }

    /// <summary>
    /// DNS fields are big-endian (network byte order).
    /// </summary>
    private static ushort ReadUInt16(byte[] buffer, ref int offset)
    {
        EnsureAvailable(buffer, offset, 2);
        ushort value = BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(offset, 2));
        offset += 2;
        return value;
    }

    private static void WriteUInt16(Stream stream, int value)
    {
        Span<byte> bytes = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(bytes, (ushort)value);
        stream.Write(bytes);
    }

    /// <summary>
    /// For example, with a buffer of 30 bytes, offset 28 and a required length of 4, 32 &gt; 30
    /// throws; a negative offset or length also throws.
    /// </summary>
    private static void EnsureAvailable(byte[] buffer, int offset, int requiredLength)
    {
        if (offset < 0 || requiredLength < 0 || offset + requiredLength > buffer.Length)
        {
            throw new InvalidOperationException("DNS response ended unexpectedly.");
        }
    }

    /// <summary>
    /// Codes without a name are shown as numbers, e.g. 9 becomes "RCode 9".
    /// </summary>
    private static string GetResponseCode(int responseCode)
    {
        return responseCode switch
        {
            0 => "NoError",
            1 => "FormatError",
            2 => "ServerFailure",
            3 => "NameError",
            4 => "NotImplemented",
            5 => "Refused",
            _ => $"RCode {responseCode}"
        };
    }

    private sealed class ParsedDnsResponse
    {
        public string ResponseCode { get; set; } = string.Empty;

        public bool IsTruncated { get; set; }

        public List<string> Addresses { get; set; } = [];
    }
}
