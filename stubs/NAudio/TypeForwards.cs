// Stand-in for NAudio 1.10 (see NAudio.csproj): the device-independent types come from NAudio.Core 2.2.1.
using System.Runtime.CompilerServices;
using NAudio.Wave;

[assembly: TypeForwardedTo(typeof(WaveFormat))]
[assembly: TypeForwardedTo(typeof(IWaveProvider))]
[assembly: TypeForwardedTo(typeof(BufferedWaveProvider))]
[assembly: TypeForwardedTo(typeof(WaveInEventArgs))]
[assembly: TypeForwardedTo(typeof(StoppedEventArgs))]
