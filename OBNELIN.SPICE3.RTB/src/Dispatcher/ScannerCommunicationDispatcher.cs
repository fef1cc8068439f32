/*
 * Each method is a one-line forward to a protocol singleton. The enhanced-protocol calls take the
 * axes as a plain int and cast it to Axes without validation. The Obnelin calls take a typed Axis
 * and share one TransceiveMessage method, whose boolean flag distinguishes sending alone from
 * sending and returning a reply.
 */
using System;
using OBNELIN.MsgPack.Rpc.Serialization;
using OBNELIN.SPICE3.Driver;

namespace OBNELIN.SPICE3.RTB.Dispatcher
{
  /// <summary>
  /// RPC service for sending raw messages to scan heads over the enhanced and Obnelin protocols.
  /// </summary>
  [MsgPackRpcServiceContract]
  public class ScannerCommunicationDispatcher {
    /// <summary>
    /// The int is cast directly to Axes, so any value reaches the protocol, including bits that no
    /// Axes member defines.
    /// </summary>
    [MsgPackRpcMethod]
    public void TransmitEnhancedCommand( int head, int axes, uint[] commands, int timeoutMilliseconds )
      => EnhancedProtocol.Instance.Transmit( head, (Axes)axes, commands, timeoutMilliseconds );

    [MsgPackRpcMethod]
    public UInt32[] TransceiveEnhancedCommand( int head, int axes, uint[] commands, int timeoutMilliseconds )
      => EnhancedProtocol.Instance.Transceive( head, (Axes)axes, commands, timeoutMilliseconds );

    /// <summary>
    /// Takes no command payload, only the head, axes and timeout.
    /// </summary>
    [MsgPackRpcMethod]
    public UInt32[] ReceiveEnhancedCommand( int head, int axes, int timeoutMilliseconds )
      => EnhancedProtocol.Instance.Receive( head, (Axes)axes, timeoutMilliseconds );
    
    /// <summary>
    /// Passes false for the flag and discards whatever TransceiveMessage returns;
    /// TransceiveObnelinMessage below passes true and returns the result.
    /// </summary>
    [MsgPackRpcMethod]
    public void TransmitObnelinMessage( int head, Axis axis, byte[] transmitMessage, int timeoutMilliseconds )
      => ObnelinProtocol.Instance.TransceiveMessage( head, axis, transmitMessage, false, timeoutMilliseconds );

    [MsgPackRpcMethod]
    public byte[] TransceiveObnelinMessage( int head, Axis axis, byte[] transmitMessage, int timeoutMilliseconds )
      => ObnelinProtocol.Instance.TransceiveMessage( head, axis, transmitMessage, true, timeoutMilliseconds );
  }
}
