namespace OBNELIN.SPICE3
{
    /// <summary>
    /// The card's I/O ports. The parts name them differently; the names of one port share its
    /// number, which is what travels on the wire (PortA..PortE are 16, 16, 16, 24 and 24 pins
    /// wide, LaserIn 2 and LaserOut 3). The adapter board ports stay below 32, GPIO before STIM.
    /// </summary>
    public enum IOPort
    {
        PortA = 0, Port0 = PortA, portA = PortA, A = PortA, GPIO1 = PortA,
        PortB = 1, Port1 = PortB, portB = PortB, B = PortB, GPIO2 = PortB, Output0 = PortB,
        PortC = 2, Port2 = PortC, portBToPortD = PortC, Input2 = PortC,
        PortD = 3, Port3 = PortD, portD = PortD, PORT_D = PortD, LaserPort = PortD,
        PortE = 4, Port4 = PortE, portE = PortE, ScanPort = PortE,
        LaserIn = 5, SF = LaserIn, PWM = LaserIn, PORT_L = LaserIn,
        LaserOut = 6, mark = LaserOut, PORT_M = LaserOut, OutPort = LaserOut, MotfOutPort = LaserOut,
        MyOut = 7,
        MotionChannelAPlusMinus = 8,
        MotionChannelBPlusMinus = 9,
        AnalogOut = 10,
        ReferenceIn = 11,
        ReferenceOut = 12,
        IO0 = 13,
        LaserInterface = 14,
        ADAPTER_BOARD_GPIO_1 = 15,
        ADAPTER_BOARD_GPIO_2 = 16,
        ADAPTER_BOARD_STIM1 = 17,
        ADAPTER_BOARD_STIM2 = 18,
    }
}
