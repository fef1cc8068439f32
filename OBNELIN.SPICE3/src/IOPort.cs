namespace OBNELIN.SPICE3
{
    /// <summary>
    /// The card's seven I/O ports. The parts name them differently (027: PortA..PortE, LaserIn,
    /// LaserOut; the driver: Port0..Port4, the motion/reference/laser names; the server: the
    /// adapter board slots; the host plug-in: GPIO1/2, laser and scan port). The names of one port
    /// share its number, which is what travels on the wire. PortA..PortE are 16, 16, 16, 24 and 24
    /// pins wide, LaserIn 2 and LaserOut 3; PortA and PortB set their level, PortA, PortB, PortD and
    /// PortE their direction. Adapter boards sit on the GPIO ports PortA/PortB and the STIM ports
    /// PortD/PortE.
    /// </summary>
    public enum IOPort
    {
        PortA = 0, Port0 = PortA, portA = PortA, A = PortA, GPIO1 = PortA, MotionChannelAPlusMinus = PortA, ADAPTER_BOARD_GPIO_1 = PortA,
        PortB = 1, Port1 = PortB, portB = PortB, B = PortB, GPIO2 = PortB, Output0 = PortB, MotionChannelBPlusMinus = PortB, ADAPTER_BOARD_GPIO_2 = PortB,
        PortC = 2, Port2 = PortC, portBToPortD = PortC, Input2 = PortC, AnalogOut = PortC,
        PortD = 3, Port3 = PortD, portD = PortD, PORT_D = PortD, LaserPort = PortD, ReferenceIn = PortD, ADAPTER_BOARD_STIM1 = PortD,
        PortE = 4, Port4 = PortE, portE = PortE, ScanPort = PortE, ReferenceOut = PortE, ADAPTER_BOARD_STIM2 = PortE,
        LaserIn = 5, SF = LaserIn, PWM = LaserIn, PORT_L = LaserIn, IO0 = LaserIn,
        LaserOut = 6, mark = LaserOut, PORT_M = LaserOut, OutPort = LaserOut, MotfOutPort = LaserOut, MyOut = LaserOut, LaserInterface = LaserOut,
    }
}
