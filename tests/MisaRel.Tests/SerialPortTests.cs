/*
 * Drives the serial port classes against a pseudo-terminal pair: the program side is opened by its
 * port name, while a background task or the test itself plays the unit on the other end, reading
 * what was sent and writing scripted replies. Awaiting that task after the call under test
 * surfaces the unit's own assertion failures. It also makes the test wait until every scripted
 * exchange has run.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace MisaRel.Tests
{
    /// <summary>
    /// The GPIB Slave's record exchange through xtrSerialPort, the test playing the unit.
    /// </summary>
    public class XtrSerialPortTests
    {
        /// <summary>
        /// Length 03, type 03, data 0B4000; AF is the two's complement of 03+03+0B+40 = 0x51.
        /// </summary>
        private const string remapRecord = ":030000030B4000AF";

        [Fact]
        public async Task TransmitCommandReturnsOnAnEchoWithSuccessCode()
        {
            using (PtyPair pty = new PtyPair())
            using (xtrSerialPort sp = new xtrSerialPort(pty.ProgramPort, 9600))
            {
                sp.Open();
                Task unit = Task.Run(() =>
                {
                    Assert.Equal(remapRecord, pty.UnitRead(remapRecord.Length));
                    // An echo of the record followed by '.' and a carriage return is the success
                    // reply.
                    pty.Unit.Write(remapRecord + ".\r");
                });

                new FlashRemapper_219(sp).RemapFlash();
                await unit;
            }
        }

        [Fact]
        public async Task TransmitCommandResendsUntilTheReplyHoldsSuccessThenGivesUp()
        {
            using (PtyPair pty = new PtyPair())
            using (xtrSerialPort sp = new xtrSerialPort(pty.ProgramPort, 9600))
            {
                sp.Open();
                Task unit = Task.Run(() =>
                {
                    pty.UnitRead(remapRecord.Length);
                    // A reply whose code is not '.' makes transmitCommand send the record again,
                    // and the second reply succeeds.
                    pty.Unit.Write(remapRecord + "X\r");
                    pty.UnitRead(remapRecord.Length);
                    pty.Unit.Write(remapRecord + ".\r");
                });
                sp.transmitCommand(remapRecord);
                await unit;

                unit = Task.Run(() =>
                {
                    // Each of these eight attempts gets the failure code F, and after them
                    // transmitCommand must throw instead of resending.
                    for (int i = 0; i < 8; i++)
                    {
                        pty.UnitRead(remapRecord.Length);
                        pty.Unit.Write(remapRecord + "F\r");
                    }
                });
                Assert.Throws<SerialPortImproperDeviceResponseException>(() => sp.transmitCommand(remapRecord));
                await unit;
            }
        }

        [Fact]
        public async Task SendSCPICommandReturnsTheUnitsReplyLine()
        {
            using (PtyPair pty = new PtyPair())
            using (xtrSerialPort sp = new xtrSerialPort(pty.ProgramPort, 9600))
            {
                sp.Open();
                // The unit's reply ends in a carriage return, matching this line terminator.
                sp.NewLine = "\r";
                Task unit = Task.Run(() =>
                {
                    Assert.Equal("*IDN?", pty.Unit.ReadLine());
                    pty.Unit.Write("VALDAZA,GPIB,1234,2.23,2020\r");
                });

                Assert.Equal("VALDAZA,GPIB,1234,2.23,2020", sp.sendSCPICommand("*IDN?"));
                await unit;
            }
        }
    }

    /// <summary>
    /// The Slave's exchange through VALDAZASerialPort, the test playing the unit.
    /// </summary>
    public class VALDAZASerialPortTests
    {
        [Fact]
        public async Task SendAndWaitForAckReturnsOnTheAckAndGivesUpWithoutOne()
        {
            using (PtyPair pty = new PtyPair())
            using (VALDAZASerialPort sp = new VALDAZASerialPort(pty.ProgramPort, 19200))
            {
                sp.Open();
                // The short timeout keeps the unanswered retries at the end of this test quick.
                sp.ReadTimeout = 200;
                Task unit = Task.Run(() =>
                {
                    Assert.Equal("#01erase\r", pty.UnitRead(9));
                    // The reply equals the expected acknowledgement string exactly, so the call
                    // returns on the first try.
                    pty.Unit.Write("#01erase\r\n!");
                });
                sp.sendAndWaitForAck("#01erase\r", "#01erase\r\n!");
                await unit;

                // The unit no longer replies, so every wait times out.
                Assert.Throws<SerialPortMaxRetriesException>(() => sp.sendAndWaitForAck("#01erase\r", "#01erase\r\n!"));
                // The command went out five times: once and after each of the four retries.
                Assert.Equal(string.Concat(Enumerable.Repeat("#01erase\r", 5)), pty.UnitRead(45));
            }
        }

        [Fact]
        public async Task SendMessageCharacterByCharacterWaitsForEachEcho()
        {
            using (PtyPair pty = new PtyPair())
            using (VALDAZASerialPort sp = new VALDAZASerialPort(pty.ProgramPort, 19200))
            {
                sp.Open();
                Task unit = Task.Run(() =>
                {
                    foreach (char expected in "#01vers\r")
                    {
                        Assert.Equal(expected.ToString(), pty.UnitRead(1));
                        Thread.Sleep(50);
                        // Nothing more comes until this character is echoed.
                        Assert.Equal(0, pty.Unit.BytesToRead);
                        // Echoing the character releases the next one of the message.
                        pty.Unit.Write(expected.ToString());
                    }
                });

                sp.sendMessageCharacterByCharacter("#01vers\r");
                await unit;
            }
        }

        [Fact]
        public void SendMessageCharacterByCharacterRebootsOnceThenGivesUpWithoutEcho()
        {
            using (PtyPair pty = new PtyPair())
            using (VALDAZASerialPort sp = new VALDAZASerialPort(pty.ProgramPort, 19200))
            {
                sp.Open();
                sp.ReadTimeout = 200;

                Assert.Throws<SerialPortMaxRetriesException>(() => sp.sendMessageCharacterByCharacter("#01vers\r"));
                // Nothing is echoed: after the first '#' goes unanswered, the port sends the line
                // between the two '#' once, tries '#' again, then throws; 1 + 16 + 1 = 18
                // characters in all.
                Assert.Equal("#\rSYST01:UPGRADE\r#", pty.UnitRead(18));
            }
        }
    }
}
