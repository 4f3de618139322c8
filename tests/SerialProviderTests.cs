/*
 * Tests SerialProvider over a socat pseudo-terminal pair made fresh for each test in a temporary
 * directory, with the library on the host link and either the Device stub process or the test
 * itself on the dev link. Handlers passed to the provider and to each request format what they
 * receive as "{type} {data}" and push it into blocking collections. The test thread then takes
 * from these with a timeout, since the items arrive on other threads. Dispose tears down the
 * provider, stub, socat and directory in that order.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;
using ZentaRex;

// Each test gets its own socat pair: the library on host, the board's stand-in (or the test itself) on dev.
public sealed class SerialProviderTests : IDisposable
{
    /// <summary>
    /// Milliseconds, used both to wait for socat's links and as the take timeout in Next, so a
    /// missing item fails an assertion instead of hanging.
    /// </summary>
    const int Wait = 10000;
    readonly string dir = Directory.CreateTempSubdirectory().FullName;
    readonly Process socat;
    Process device;
    readonly BlockingCollection<string> answers = new(), events = new(), logs = new();
    readonly ManualResetEventSlim error = new();
    readonly SerialProvider provider;

    string Host => Path.Combine(dir, "host");

    public SerialProviderTests()
    {
        // The port raises its events on the thread pool, which blocked tests would otherwise starve.
        ThreadPool.SetMinThreads(16, 16);
        socat = Process.Start("socat", $"pty,raw,echo=0,link={dir}/dev pty,raw,echo=0,link={dir}/host");
        // socat creates its links asynchronously, so connecting before both exist would fail.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(Host) && File.Exists($"{dir}/dev"), Wait));
        provider = new SerialProvider((data, type) => events.Add($"{type} {data}"), logs.Add);
        provider.ReceivedError += error.Set;
    }

    public void Dispose()
    {
        // The provider is closed first, while socat's pty still exists.
        provider.Disconnect();
        device?.Kill();
        device?.WaitForExit();
        socat.Kill();
        socat.WaitForExit();
        // Deleting the directory also removes socat's two links.
        Directory.Delete(dir, true);
    }

    void StartDevice()
    {
        var start = new ProcessStartInfo("dotnet", $"{AppContext.BaseDirectory}Device.dll {dir}/dev") { RedirectStandardOutput = true };
        device = Process.Start(start);
        // The stub prints "ready" only after opening its port, so requests are not sent before it
        // listens.
        Assert.Equal("ready", device.StandardOutput.ReadLine());
        Assert.True(provider.Connect(Host));
    }

    /// <summary>
    /// Five hundred milliseconds is the default timeout, and each answer lands in answers as
    /// "{type} {data}".
    /// </summary>
    void Add(string command, string arg, uint timeout = 500) =>
        provider.AddRequest(new SerialRequest(command, arg, timeout, (data, type) => answers.Add($"{type} {data}")));

    /// <summary>
    /// Returns "nothing" on timeout so the failing Equal shows what was expected.
    /// </summary>
    string Next(BlockingCollection<string> from) => from.TryTake(out string item, Wait) ? item : "nothing";

    [Fact]
    public void ConnectOpensAnExistingPortAndRefusesAMissingOne()
    {
        Assert.True(provider.Connect(Host));
        var other = new SerialProvider((data, type) => { }, line => { });
        Assert.False(other.Connect($"{dir}/missing"));
        other.Disconnect();
    }

    [Fact]
    public void ReadOfANeverWrittenValueAnswersZero()
    {
        StartDevice();
        Add("LED", "?");
        Assert.Equal("Read 0", Next(answers));
    }

    [Fact]
    public void WriteAnswersTheStoredValue()
    {
        StartDevice();
        Add("SPEED", "=40");
        Assert.Equal("Write 40", Next(answers));
        // The stub frames 106 payload bytes, a length that needs the two-byte little-endian field.
        string value = new('7', 100);
        Add("SPEED", "=" + value);
        Assert.Equal("Write " + value, Next(answers));
    }

    [Fact]
    public void WritesWithoutHandlerAreSentAndLaterReadsSeeThem()
    {
        StartDevice();
        provider.AddRequest(new SerialRequest("LED", "=7", null));
        provider.AddRequest(new SerialRequest("MOTOR", "=250", null));
        Add("LED", "?");
        Add("MOTOR", "?");
        Assert.Equal("Read 7", Next(answers));
        Assert.Equal("Read 250", Next(answers));
    }

    [Fact]
    public void MarkerRunsAfterTheRequestsBeforeIt()
    {
        StartDevice();
        provider.AddRequest(new SerialRequest("NULL", "", null));
        Add("LED", "=1");
        Add("NULL", "");
        Assert.Equal("Write 1", Next(answers));
        Assert.Equal("Null ", Next(answers));
    }

    [Fact]
    public void TimeoutRaisesReceivedErrorAndDiscardsThePendingRequests()
    {
        StartDevice();
        // The stub answers BOGUS with an ERR# frame rather than ANS#, so the 50 ms timeout expires
        // and the two queued requests never answer.
        Add("BOGUS", "", 50);
        Add("LED", "?");
        Add("NULL", "");
        Assert.True(error.Wait(Wait));
        Assert.Empty(answers);
    }

    [Fact]
    public void EventFrameReachesTheCommandHandler()
    {
        StartDevice();
        Add("LED", "=1");
        Assert.Equal("Event LED::1", Next(events));
    }

    [Fact]
    public void LogFrameReachesTheLogWriter()
    {
        StartDevice();
        Add("LED", "?");
        Assert.Equal("took LED?", Next(logs));
    }

    [Fact]
    public void DisconnectWaitsForTheRequestInFlight()
    {
        StartDevice();
        Add("BOGUS", "", 300);
        // The LOG# frame shows BOGUS reached the stub before Disconnect is called.
        Assert.Equal("took BOGUS", Next(logs));
        provider.Disconnect();
        // Disconnect returned only after the 300 ms timeout fired, so the error is already set.
        Assert.True(error.IsSet);
    }

    // The test plays the board: noise, an answer to another command, a frame too long for the buffer, then
    // the real answer. Only the last reaches the handler.
    [Fact]
    public void ReceiverSkipsNoiseForeignAnswersAndFramesTooLong()
    {
        using var board = new SerialPort($"{dir}/dev", 115200, Parity.None, 8, StopBits.One) { ReadTimeout = Wait };
        board.Open();
        Assert.True(provider.Connect(Host));
        Add("LED", "?");
        // Reading the first byte of the request shows it was sent; the rest is left unread.
        board.ReadByte();
        // Three noise bytes, then an answer for MOTOR, then a 1025-byte event frame, then the LED
        // answer.
        byte[] bytes = new byte[] { 1, 2, 3 }.Concat(Frame("ANS#", "MOTOR?:5")).Concat(Frame("EVE#", new string('x', 1016)))
                                               .Concat(Frame("ANS#", "LED?:9")).ToArray();
        board.Write(bytes, 0, bytes.Length);
        Assert.Equal("Read 9", Next(answers));
        Assert.Empty(events);
    }

    // The receiver does not check the CRC, so its two bytes are left zero here.
    static byte[] Frame(string tag, string text) =>
        new byte[] { 0xFC }.Concat(Encoding.ASCII.GetBytes(tag)).Concat(new[] { (byte)text.Length, (byte)(text.Length >> 8) })
                           .Concat(Encoding.ASCII.GetBytes(text)).Concat(new byte[2]).ToArray();
}
