/*
 * Runs one voice interview as an async task: it builds the live connection, audio device and
 * speech playback, lends the playback to the avatar while the interview runs, then queues an
 * export of the interrupted conversation and persists everything. Progress and error display are
 * dropped once a newer generation has started or the form is disposed.
 */
namespace ANNA;

public sealed partial class MainForm
{
 // The ANNA figure is animated locally (audio only); its image never goes to the service.
 async Task RunInterviewAsync(int version,CancellationToken token)
 {
  // Progress captures the current synchronization context, and the generation check drops updates
  // from a superseded run.
  var progress=new Progress<VoiceInterviewProgress>(value=>{if(version==generation&&!IsDisposed)ShowState(value);});
  try
  {
   await using var connection=new GeminiLiveConnection(settings);
   using var device=new LiveAudioDevice(settings.Microphone);
   using var playback=new GeminiSpeechPlayback(device);
   var live=new GeminiLiveInterview(session!,settings,connection,device,playback,progress,audioOnly:true);
   interview=live;avatar.SetSpeechPlayback(device.Playback);
   try{await live.RunAsync(token);}
   finally{interview=null;avatar.SetSpeechPlayback(null);}
  }catch(Exception ex) when(ex is not OutOfMemoryException)
  {
   if(version==generation&&!IsDisposed)
   {ShowState(new(VoiceInterviewState.Error,"Mikrofon oder Sprachverbindung nicht verfügbar · Bitte Praxis-Team ansprechen",session?.Current));
    footer.Text=ex.Message;}
  }
  if(IsDisposed)return;
  // Queues an export only when both a voice record and a live dialogue exist. The listed failures
  // only leave a footer note.
  try{if(VoiceRecord() is {} record&&session?.Live is {} dialogue)interruptedExports.Enqueue(settings.NetworkTransfer,record,dialogue.SourceText());}
  catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or
   System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException)
  {footer.Text="Abbruchprotokoll konnte nicht vorgemerkt werden. Das Gespräch bleibt im verschlüsselten Archiv. "+ex.Message;}
  PersistAll(false);
 }
}
