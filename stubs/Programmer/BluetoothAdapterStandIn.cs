// Stand-in for the platform's Bluetooth adapter: always available, it links to one programmer stand-in
// per address, an Incus with an aid on both sides and an AHPro3 with an aid on the left only. Each stand-in
// lasts from one link to the next, as a real programmer and its flash do.
using System.Collections.Generic;
using System.Linq;
using DynamicHearing.Eulear.EulearApi;

namespace DORRAVEL.Comms.Managed.StandIns
{
    public class BluetoothAdapterStandIn : CommsAdapter
    {
        public const string IncusAddress = "00:1A:7D:DA:71:01";

        public const string Ahpro3Address = "00:1A:7D:DA:71:02";

        private readonly Dictionary<string, ProgrammerStandIn> Programmers = new Dictionary<string, ProgrammerStandIn>
        {
            { IncusAddress, new ProgrammerStandIn(IncusAddress, 0x54, 0x55, ProgrammerCable.Left, ProgrammerCable.Right) },
            { Ahpro3Address, new ProgrammerStandIn(Ahpro3Address, 0xD0, 0xD1, ProgrammerCable.Left) }
        };

        public override bool IsPlatformAvailable => true;

        public override IList<string> AvailableDevices => Programmers.Keys.ToList();

        protected override ICommsDevice GetDevice(string address)
        {
            var programmer = Programmers[address];

            programmer.Connect();

            return programmer;
        }
    }
}
