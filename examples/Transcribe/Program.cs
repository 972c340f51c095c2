using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using MixSpeech;

namespace Transcribe {
  /// <summary>Transcribe MODEL_ROOT FILE.wav [MODEL_ID]: prints what an installed model hears in the file.</summary>
  static class Program {
    static int Main(string[] args) {
      if (args.Length < 2) { Console.Error.WriteLine("usage: Transcribe MODEL_ROOT FILE.wav [MODEL_ID]"); return 2; }
      using (var engine = new SpeechEngine(args[0])) {
        ModelInfo model = engine.EnumerateModels().FirstOrDefault(m => args.Length < 3 || m.Id == args[2]);
        if (model == null) { Console.Error.WriteLine("no installed model in " + engine.ModelRoot); return 1; }
        engine.LoadModel(model);
        Console.WriteLine(engine.TranscribePcm(ReadWav(args[1]), CancellationToken.None).Text);
        return 0;
      }
    }

    // The engine takes 16 kHz mono audio, so only 16-bit PCM WAV in that form is accepted.
    static short[] ReadWav(string path) {
      using (var r = new BinaryReader(File.OpenRead(path))) {
        r.ReadBytes(12);
        for (;;) {
          string id = Encoding.ASCII.GetString(r.ReadBytes(4)); int size = r.ReadInt32();
          if (id == "fmt ") {
            short format = r.ReadInt16(), channels = r.ReadInt16(); int rate = r.ReadInt32();
            r.ReadBytes(6); short bits = r.ReadInt16(); size -= 16;
            if (format != 1 || channels != 1 || rate != 16000 || bits != 16)
              throw new InvalidDataException("not a 16 kHz mono 16-bit PCM WAV file");
          }
          if (id == "data") return Enumerable.Range(0, size / 2).Select(i => r.ReadInt16()).ToArray();
          r.ReadBytes(size + (size & 1));
        }
      }
    }
  }
}
