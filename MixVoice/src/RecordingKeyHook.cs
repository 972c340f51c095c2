/*
 * Installs a system-wide low-level keyboard hook and feeds each key event, with its injected flag,
 * tick count and modifier state, to RecordingKeyPolicy. After each event it raises PollRequested
 * when the policy wants timed checks, reports any resulting action and blocks the key if the
 * policy asks. Tick advances the policy without a key event.
 */
using System;
using System.Runtime.InteropServices;
namespace MixVoice{sealed class RecordingKeyHook:IDisposable{
 public bool Installed=>hook!=IntPtr.Zero;
 internal event Action PollRequested;
 internal readonly RecordingKeyPolicy Policy=new RecordingKeyPolicy();
  /// <summary>
  /// The delegate is kept in a field so it stays alive while native code still holds the hook.
  /// </summary>
  readonly HookProc callback;readonly Action<KeyAction> action;IntPtr hook;
  [DllImport("user32.dll",SetLastError=true)]static extern IntPtr SetWindowsHookEx(int id,HookProc proc,IntPtr module,uint thread);
 [DllImport("user32.dll")]static extern bool UnhookWindowsHookEx(IntPtr handle);
 [DllImport("user32.dll")]static extern IntPtr CallNextHookEx(IntPtr handle,int code,IntPtr message,IntPtr data);
 [DllImport("kernel32.dll",CharSet=CharSet.Unicode)]static extern IntPtr GetModuleHandle(string name);
 public RecordingKeyHook(Action<KeyAction> action,bool install){this.action=action;callback=KeyboardEvent;if(install){hook=SetWindowsHookEx(13,callback,GetModuleHandle(null),0);if(hook==IntPtr.Zero)throw new InvalidOperationException();}}
  IntPtr KeyboardEvent(int code,IntPtr message,IntPtr data){if(code>=0){
   var k=(Keyboard)Marshal.PtrToStructure(data,typeof(Keyboard));
   // 0x0100 and 0x0104 are key-down and system-key-down; any other message counts as a release.
   bool pressed=(long)message==0x0100||(long)message==0x0104,chord=false,otherModifier=false;
   int watch=Policy.Choice==RecordingKey.RightControl?0xA3:Policy.Choice==RecordingKey.RightAlt?0xA5:0x20;
   // Flag 0x10 marks injected input, so synthetic keystrokes never set chord or otherModifier.
   if(pressed&&k.Key==watch&&(k.Flags&0x10)==0){
    chord=Policy.Choice==RecordingKey.ControlShiftSpace&&Native.Held(0x11)&&Native.Held(0x10)&&!Native.Held(0x12);
    otherModifier=Policy.Choice==RecordingKey.RightAlt?Native.Held(0x11)||Native.Held(0x10)||Native.Held(0x5B)||Native.Held(0x5C):Native.Held(0x12)||Native.Held(0x10)||Native.Held(0xA2)||Native.Held(0x5B)||Native.Held(0x5C);
   }
   // Masking widens the tick count to a non-negative long; for example, -1 becomes 4294967295.
   KeyAction result=Policy.Feed((int)k.Key,pressed,(k.Flags&0x10)!=0,Environment.TickCount&0xffffffff,chord,otherModifier);
   bool swallowed=Policy.Swallow;
     if (Policy.NeedsTick && PollRequested != null) PollRequested();
   if(result!=KeyAction.None)action(result);
   // A nonzero return keeps the key from reaching later hooks and the focused window.
   if(swallowed)return new IntPtr(1);
 }return CallNextHookEx(hook,code,message,data);}public void Tick(){KeyAction result=Policy.Tick(Environment.TickCount&0xffffffff);if(result!=KeyAction.None)action(result);}public void Dispose(){if(hook!=IntPtr.Zero){UnhookWindowsHookEx(hook);hook=IntPtr.Zero;}}
 delegate IntPtr HookProc(int code,IntPtr message,IntPtr data);[StructLayout(LayoutKind.Sequential)]struct Keyboard{public uint Key;public uint Scan;public uint Flags;public uint Time;public UIntPtr Extra;}}
}
