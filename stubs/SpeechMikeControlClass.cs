/*
 * STAND-IN for the dictation device driver's control (namespace PIA.SpMikeCtrl), which no registry
 * serves. No device is rebuilt here: the device's input is read from standard input, one event a
 * line, "<event> <deviceId> [value]", with event one of connected, disconnected, button, barcode,
 * dock, usbgap, battery, wireless and value an enum member's name, the barcode text or the gap
 * count. The LED display is one line on standard output. Enum members and values are invented
 * here. Setting the environment variable SPEECHMIKE_DRIVER_MISSING makes the constructor fail as
 * on a machine without the driver.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace PIA.SpMikeCtrl
{
   public enum spmDeviceType
   {
      spmAllDevices,
      spmConnectedDevices
   }

   public enum spmDeviceID
   {
      spmSpeechMikeClassic,
      spmSpeechMike2LFH5280,
      spmSpeechMikePro,
      spmFootControl
   }

   public enum spmControlDeviceEvent
   {
      spmToggleEvent,
      spmPlayEvent,
      spmToggleHandEvent,
      spmStopEvent,
      spmRecordEvent,
      spmRecordStopEvent,
      spmEOLEvent,
      spmEOLStopEvent,
      spmRewindEvent,
      spmRewindStopEvent,
      spmFastforwardEvent,
      spmFastforwardStopEvent,
      spmCmdEvent,
      spmDirectPlayEventPressed,
      spmDirectPlayEventReleased,
      spmDirectRecordEventPressed,
      spmDirectRecordEventReleased,
      spmOverwriteEvent,
      spmInsertEvent,
      spmTabEvent,
      spmShiftTabEvent,
      spmBackspaceEvent,
      spmWorkingHandEvent,
      spmDirectPlayEvent,
      spmDirectRecordEvent
   }

   public enum spmDisplayState
   {
      spmOff,
      spmRecord,
      spmRecordBlink,
      spmInsert,
      spmInsertBlink,
      spmCmd,
      spmCmdBlink
   }

   public enum spmDockStatus
   {
      spmDocked,
      spmUndocked
   }

   public enum spmBatteryStatus
   {
      spmBatteryFull,
      spmBatteryLow,
      spmBatteryCharging
   }

   public enum spmWirelessStatus
   {
      spmWirelessConnected,
      spmWirelessOutOfRange
   }

   public enum spmError
   {
      spmErrorNotInitialized = unchecked((int)0x80040201),
      spmErrorInvalidDevice = unchecked((int)0x80040202),
      spmErrorDeviceNotConnected = unchecked((int)0x80040203)
   }

   public delegate void DeviceConnectedEventHandler(Int32 lDeviceID);
   public delegate void DeviceDisconnectedEventHandler(Int32 lDeviceID);
   public delegate void DeviceButtonEventHandler(Int32 lDeviceID, spmControlDeviceEvent deviceEvent);
   public delegate void BarcodeScannedEventHandler(Int32 lDeviceID, ref string BarcodeString);
   public delegate void DockStatusChangedEventHandler(Int32 lDeviceID, spmDockStatus enDockStatus);
   public delegate void USBGapEventHandler(Int32 lDeviceID, Int32 lGaps);
   public delegate void BatteryStatusChangedEventHandler(Int32 lDeviceID, spmBatteryStatus enBatteryStatus);
   public delegate void WirelessStatusChangedEventHandler(Int32 lDeviceID, spmWirelessStatus enWirelessStatus);

   public class SpeechMikeControlClass
   {
      public event DeviceConnectedEventHandler DeviceConnected;
      public event DeviceDisconnectedEventHandler DeviceDisconnected;
      public event DeviceButtonEventHandler DeviceButton;
      public event BarcodeScannedEventHandler BarcodeScanned;
      public event DockStatusChangedEventHandler DockStatusChanged;
      public event USBGapEventHandler USBGap;
      public event BatteryStatusChangedEventHandler BatteryStatusChanged;
      public event WirelessStatusChangedEventHandler WirelessStatusChanged;

      /// <summary>
      /// Ids of the devices that connected and have not disconnected since.
      /// </summary>
      private HashSet<Int32> _connected = new HashSet<Int32>();

      public SpeechMikeControlClass()
      {
         if (Environment.GetEnvironmentVariable("SPEECHMIKE_DRIVER_MISSING") != null)
            throw new COMException("Class not registered", unchecked((int)0x80040154));
      }

      public void Initialize(bool bUseDeviceBuffer)
      {
      }

      /// <summary>
      /// Starts reading standard input on a background thread; each line's event is raised through
      /// the SynchronizationContext current here, directly where there is none.
      /// </summary>
      public void Activate()
      {
         SynchronizationContext context = SynchronizationContext.Current;
         TextReader input = Console.In;
         Thread reader = new Thread(() =>
         {
            string line;
            while ((line = input.ReadLine()) != null)
            {
               string[] parts = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
               if (parts.Length < 2)
                  continue;
               SendOrPostCallback raise = state => RaiseEvent(parts);
               if (context != null)
                  context.Post(raise, null);
               else
                  raise(null);
            }
         });
         reader.Name = "SpeechMikeControl_Input";
         reader.IsBackground = true;
         reader.Start();
      }

      public int get_NumberOfDevices(spmDeviceType deviceType)
      {
         lock (_connected)
            return _connected.Count;
      }

      public void DisplayState(int lDeviceID, spmDisplayState state)
      {
         Console.WriteLine("DisplayState " + lDeviceID + " " + state);
      }

      private void RaiseEvent(string[] parts)
      {
         Int32 deviceId = Convert.ToInt32(parts[1]);
         string value = parts.Length > 2 ? parts[2] : "";
         switch (parts[0])
         {
            case "connected":
               lock (_connected)
                  _connected.Add(deviceId);
               DeviceConnected?.Invoke(deviceId);
               break;
            case "disconnected":
               lock (_connected)
                  _connected.Remove(deviceId);
               DeviceDisconnected?.Invoke(deviceId);
               break;
            case "button":
               DeviceButton?.Invoke(deviceId, Parse<spmControlDeviceEvent>(value));
               break;
            case "barcode":
               BarcodeScanned?.Invoke(deviceId, ref value);
               break;
            case "dock":
               DockStatusChanged?.Invoke(deviceId, Parse<spmDockStatus>(value));
               break;
            case "usbgap":
               USBGap?.Invoke(deviceId, Convert.ToInt32(value));
               break;
            case "battery":
               BatteryStatusChanged?.Invoke(deviceId, Parse<spmBatteryStatus>(value));
               break;
            case "wireless":
               WirelessStatusChanged?.Invoke(deviceId, Parse<spmWirelessStatus>(value));
               break;
         }
      }

      private static T Parse<T>(string name)
      {
         return (T)Enum.Parse(typeof(T), name);
      }
   }
}
