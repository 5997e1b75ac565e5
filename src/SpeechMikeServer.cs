/*
 * Connects a SpeechMike device to a network client. On login it sends the program version and a
 * fresh random challenge. Text requests from the client set the device's LED display state, answer
 * the challenge, or add hotkey mappings. Device button events are turned into short text messages
 * or passed to hotkey handling. Button forwarding and hotkey mapping stay off until the client
 * returns the expected response, and every login switches them off again.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Security.Cryptography;
using PIA.SpMikeCtrl;

namespace TestSpMikeCtrl {
    /// <summary>
    /// Overrides the base login and request hooks and passes the port and logger to the base
    /// constructor.
    /// </summary>
    class SpeechMikeServer : NetworkServer {
        /// <summary>
        /// Request words from the client are compared exactly and case-sensitively with the first
        /// space-separated token of each request.
        /// </summary>
        private const String CMD_LED_ALLOFF = "off";
        private const String CMD_LED_RECORD = "rec";
        private const String CMD_LED_RECORD_BLINK = "recbl";
        private const String CMD_LED_INSERT = "ins";
        private const String CMD_LED_INSERT_BLINK = "insbl";
        private const String CMD_LED_CMD = "cmd";
        private const String CMD_LED_CMD_BLINK = "cmdbl";
        private const String CMD_CLIENT_VERSION = "clvers";
        private const String CMD_SECURITY_CHALLENGE = "challenge";
        private const String CMD_SET_HOTKEY = "sethk";

        /// <summary>
        /// Outgoing messages, at most one per device button event, chosen in onDeviceButton's
        /// switch.
        /// </summary>
        private const string CMD_TOGGLE = "PSTOGGLE_P";
        private const string CMD_RECORD_ON = "RECORD_P";
        private const string CMD_RECORD_OFF = "RECORD_R";
        private const string CMD_FAST_FORWARD_ON = "FFWD_P";
        private const string CMD_FAST_FORWARD_OFF = "FFWD_R";
        private const string CMD_FAST_REWIND_ON = "FRWD_P";
        private const string CMD_FAST_REWIND_OFF = "FRWD_R";
        private const string CMD_EOL_ON = "LETTEREND_P";
        private const string CMD_EOL_OFF = "LETTEREND_R";
        private const string CMD_PLAY_ON = "PLAY_P";
        private const string CMD_PLAY_OFF = "PLAY_R";
        private const string CMD_STOP = "STOP_P";
        private const string CMD_INSERT = "INSERT_P";
        private const string CMD_DIRECT_PLAY_PRESSED = "CMD_DIRECT_PLAY_PRESSED";
        private const string CMD_DIRECT_PLAY_RELEASED = "CMD_DIRECT_PLAY_RELEASED"; 
        private const string CMD_DIRECT_RECORD_PRESSED = "CMD_DIRECT_RECORD_PRESSED"; 
        private const string CMD_DIRECT_RECORD_RELEASED = "CMD_DIRECT_RECORD_RELEASED"; 
        private const string CMD_DIRECT_STOP_PRESSED = "CMD_DIRECT_STOP_PRESSED";

        /// <summary>
        /// CMD_SECURITY_RESPONSE is an incoming request word, while CMD_VERSION prefixes the
        /// greeting sent on login.
        /// </summary>
        private const String CMD_SECURITY_RESPONSE = "response";
        private const String CMD_VERSION = "VERSION";

        private PIA.SpMikeCtrl.SpeechMikeControlClass _SpMikeCtrl;
        /// <summary>
        /// Device instance id passed to every DisplayState call in handleRequest.
        /// </summary>
        private int _CurrentInstanceId;

        /// <summary>
        /// Set by the latest handleLogin; the client's response must equal CalculateMD5Hash of this
        /// value followed by a fixed suffix.
        /// </summary>
        private String _challenge;
        /// <summary>
        /// Gates button forwarding and hotkey mapping; every login resets it and only a matching
        /// response sets it.
        /// </summary>
        private Boolean _validated = false;

        /// <summary>
        /// Maps hotkeys and word commands to event buttons and event spots
        /// </summary>
        private SpeechMikeHotKeys _hotKeys;

        public SpeechMikeServer(
           SpeechMikeControlClass spMikeCtrl,
           IUserLoggable logger,
           int portNum)
           : base(portNum, logger)
        {
            _SpMikeCtrl = spMikeCtrl;
            _hotKeys = new SpeechMikeHotKeys(logger);
            // Routes every device button event of this control to onDeviceButton for the lifetime
            // of this server.
            _SpMikeCtrl.DeviceButton += new DeviceButtonEventHandler(onDeviceButton);
        }

        /// <summary>
        /// Called when a user logs in to the SpeechMike server.
        /// </summary>
        public override void handleLogin()
        {
            // The version greeting is written before the challenge, so the client receives two
            // messages in that order.
            writeMessage(CMD_VERSION + " " + Program.VERSION);
            // Cleared before the new challenge exists, so a response to an earlier challenge can
            // no longer validate this login.
            _validated = false;
            // Sixteen bytes from the cryptographic generator make each challenge unpredictable.
            byte[] nonce = new byte[16];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(nonce);
            }
            // The nonce's 16 bytes become 24 Base64 characters, which are prefixed and hashed into
            // the challenge that is sent out.
            _challenge = CalculateMD5Hash("Z9Q" + Convert.ToBase64String(nonce));
            writeMessage(CMD_SECURITY_CHALLENGE + " " + _challenge);
        }

        /// <summary>
        /// Called when a user sends a request to the SpeechMike server.
        /// </summary>
        /// <param name="request">Request sent by the user.</param>
        public override void handleRequest(String request)
        {
            //Split the message into the command and the arguments
            String[] parsedRequest = request.Split(' ');

            //If the command is empty, ignore the request.
            if (!(parsedRequest.Length > 0))
                return;

            //RECORD WITH BLINKING LIGHT
            if (parsedRequest[0] == CMD_LED_RECORD_BLINK)
            {
                // For example "recbl" sets the record LED to blink, while "rec" below sets it
                // steady.
                _SpMikeCtrl.DisplayState(_CurrentInstanceId, spmDisplayState.spmRecordBlink);
            }
            //RECORD
            else if (parsedRequest[0] == CMD_LED_RECORD)
            {
                _SpMikeCtrl.DisplayState(_CurrentInstanceId, spmDisplayState.spmRecord);
            }
            //INSERT WITH BLINKING LIGHT
            else if (parsedRequest[0] == CMD_LED_INSERT_BLINK)
            {
                _SpMikeCtrl.DisplayState(_CurrentInstanceId, spmDisplayState.spmInsertBlink);
            }

            //INSERT 
            else if (parsedRequest[0] == CMD_LED_INSERT)
            {
                _SpMikeCtrl.DisplayState(_CurrentInstanceId, spmDisplayState.spmInsert);
            }

            //CMD WITH BLINK LIGHT
            else if (parsedRequest[0] == CMD_LED_CMD_BLINK)
            {
                _SpMikeCtrl.DisplayState(_CurrentInstanceId, spmDisplayState.spmCmdBlink);
            }

            //CMD 
            else if (parsedRequest[0] == CMD_LED_CMD)
            {
                _SpMikeCtrl.DisplayState(_CurrentInstanceId, spmDisplayState.spmCmd);
            }

            //CHANGE THE LIGHTING CONFIG
            else if (parsedRequest[0] == CMD_LED_ALLOFF)
            {
                _SpMikeCtrl.DisplayState(_CurrentInstanceId, spmDisplayState.spmOff);
            }
            else if (parsedRequest[0] == CMD_CLIENT_VERSION)
            {
                //Client version arguments. Ignore for now.
                return;
            }

            else if (parsedRequest[0] == CMD_SECURITY_RESPONSE)
            {
                // A bare "response" splits into one token, so it is logged and dropped and
                // _validated keeps its current value.
                if (parsedRequest.Length < 2)
                {
                    _logger.AppendLog("Got empty security response from ListenUp");
                    return;
                }

                //Calculate the expected response
                string expected = CalculateMD5Hash(_challenge + "SHARED_SECRET_PLACEHOLDER");

                //Make sure the response matches
                if (parsedRequest[1] == expected)
                {
                    // The comparison is an exact ordinal string match, so the client's digest must
                    // also match the letter case produced by CalculateMD5Hash.
                    _validated = true;
                    return;
                }
                else
                {
                    // A mismatch only logs; it does not clear a success gained earlier on this
                    // login.
                    _logger.AppendLog("Got invalid security response from ListenUp = " + parsedRequest[1]);
                }
            }
            else if (parsedRequest[0] == CMD_SET_HOTKEY)
            {
                //Hotkey mappings are only accepted once the client has passed the challenge.
                if (!_validated)
                {
                    // A mapping sent before a valid response is logged in full and discarded
                    // rather than held back for later.
                    _logger.AppendLog("Ignored hotkey mapping before security response: " + request);
                    return;
                }
                if (parsedRequest.Length < 2)
                {
                    _logger.AppendLog("Hotkey mapping is missing its argument: " + request);
                    return;
                }
                // Only the first token after "sethk" is passed on, so a mapping cannot contain
                // spaces and any extra tokens are lost.
                _hotKeys.addMapping(parsedRequest[1]);
            }
            else
            {
                // Unrecognized commands are logged with the whole raw request, arguments included.
                _logger.AppendLog("Did not recognize command: " + request);
            }

        }

        /// <summary>
        /// Called when the speech mike is used
        /// </summary>
        /// <param name="lDeviceID"></param>
        /// <param name="deviceEvent"></param>
        internal void onDeviceButton(int lDeviceID, spmControlDeviceEvent deviceEvent)
        {
            //If the client has not yet validated the server with a md5 hash, ignore button presses.
            if (!_validated)
            {
                // Events that arrive before validation are dropped, not queued for later delivery.
                return;
            }

            // Stays null for events that should send nothing to the client.
            string str = null;
            switch (deviceEvent)
            {
                case spmControlDeviceEvent.spmToggleEvent:
                    str = CMD_STOP;
                    break;
                case spmControlDeviceEvent.spmPlayEvent:
                    str = CMD_PLAY_ON;
                    break;
                case spmControlDeviceEvent.spmToggleHandEvent:
                    str = CMD_TOGGLE;
                    break;
                case spmControlDeviceEvent.spmStopEvent:
                    str = CMD_PLAY_OFF;
                    break;
                case spmControlDeviceEvent.spmRecordEvent://Keep track of record ON events.
                    str = CMD_RECORD_ON;
                    break;
                case spmControlDeviceEvent.spmRecordStopEvent://Keep track of record OFF events.
                    str = CMD_RECORD_OFF;
                    break;
                case spmControlDeviceEvent.spmEOLEvent:
                    str = CMD_EOL_ON;
                    break;
                case spmControlDeviceEvent.spmEOLStopEvent:
                    str = CMD_EOL_OFF;
                    // Releasing the end-of-letter button both sends LETTEREND_R and triggers any
                    // hotkey mapped to that button.
                    _hotKeys.handleButton(SpeechMikeHotKeys.MAPPED_BUTTON_EOL);
                    break;
                case spmControlDeviceEvent.spmRewindEvent:
                    str = CMD_FAST_REWIND_ON;
                    break;
                case spmControlDeviceEvent.spmRewindStopEvent:
                    str = CMD_FAST_REWIND_OFF;
                    break;
                case spmControlDeviceEvent.spmFastforwardEvent:
                    str = CMD_FAST_FORWARD_ON;
                    break;
                case spmControlDeviceEvent.spmFastforwardStopEvent:
                    str = CMD_FAST_FORWARD_OFF;
                    break;
                case spmControlDeviceEvent.spmCmdEvent:
                    str = CMD_INSERT;
                    break;
                
                //Hotkeys
                case spmControlDeviceEvent.spmDirectPlayEventPressed:
                    // The four direct play and record press and release events send no message and
                    // instead go to hotkey handling as F1 to F4.
                    _hotKeys.handleButton(SpeechMikeHotKeys.MAPPED_BUTTON_F1);
                    break;
                case spmControlDeviceEvent.spmDirectPlayEventReleased:
                    _hotKeys.handleButton(SpeechMikeHotKeys.MAPPED_BUTTON_F2);
                    break;
                case spmControlDeviceEvent.spmDirectRecordEventPressed:
                    _hotKeys.handleButton(SpeechMikeHotKeys.MAPPED_BUTTON_F3);
                    break;
                case spmControlDeviceEvent.spmDirectRecordEventReleased:
                    _hotKeys.handleButton(SpeechMikeHotKeys.MAPPED_BUTTON_F4);
                    break;

                // These events are consumed with neither a message nor a hotkey.
                case spmControlDeviceEvent.spmOverwriteEvent:
                case spmControlDeviceEvent.spmInsertEvent:
                case spmControlDeviceEvent.spmTabEvent:
                case spmControlDeviceEvent.spmShiftTabEvent:
                case spmControlDeviceEvent.spmBackspaceEvent:
                case spmControlDeviceEvent.spmWorkingHandEvent:
                case spmControlDeviceEvent.spmDirectPlayEvent:
                case spmControlDeviceEvent.spmDirectRecordEvent:
                    break;
            }
            // Null here covers hotkey events, the listed no-op events and any event value the
            // switch does not name.
            if (str != null)
            {
                writeMessage(str);
            }
        }
    }
}
