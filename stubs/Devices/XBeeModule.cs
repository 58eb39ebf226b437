// Stand-in for an XBee radio module on a serial link: "+++" (no newline) enters command mode and
// is answered "OK\r".
namespace Devices
{
    public class XBeeModule : SerialUnit
    {
        protected override void Run()
        {
            int plusses = 0;
            while (true)
            {
                plusses = Next() == '+' ? plusses + 1 : 0;
                if (plusses == 3)
                {
                    plusses = 0;
                    Send("OK\r");
                }
            }
        }
    }
}
