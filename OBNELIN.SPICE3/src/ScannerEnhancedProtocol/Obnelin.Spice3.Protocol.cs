/*
 * Declares the integer codes of a scanner protocol as four enums: command codes, data modes,
 * data-mode storage operations and position scale factors. No code here reads or combines them.
 * Each member is a fixed value that callers can cast to a number. Values are written in decimal,
 * with hex forms noted beside some members.
 */
namespace OBNELIN.SPICE3.ScannerEnhancedProtocol
{
  /// <summary>
  /// Each command code is a multiple of 4096 = 0x1000, so its low twelve bits are zero; for
  /// example, setDataMode 20480 = 0x5000 and setEchoMode 135168 = 0x21000.
  /// </summary>
  public enum EPCommandCode { setDataMode            = 20480,
                              updatePermanateMemory  = 40960,
                              selectTuning           = 69632,
                              setPositionScaleFactor = 73728,
                              setPosAcknowledgeLevel = 86016,
                              dataModeStorage        = 94208,
                              setEchoMode            = 135168
                            };

  /// <summary>
  /// The data modes are multiples of 16 = 0x10, from statusWord 0 up to positionScale 1008 = 0x3F0,
  /// so each has its low four bits zero; the sequence has gaps, such as between currentVelocity 96
  /// and galvoTemperature 320.
  /// </summary>
  public enum EPDataMode { statusWord              = 0,
                           currentPosition         = 16,
                           targetPosition          = 32,
                           positionError           = 48,
                           outputCurrent           = 64,
                           relativeOutputCurrent   = 80,
                           currentVelocity         = 96,
                           galvoTemperature        = 320,
                           servoBoardTemperature   = 336,
                           pdAGCVoltage            = 352,
                           dspCoreVoltage          = 368,
                           dspIOVoltage            = 384,
                           analogSupplyVoltage     = 400,
                           adcSupplyVoltage        = 416,
                           pdAGCCurrent            = 432,
                           relativeHeatingOutput   = 464,
                           serialNumberLow         = 480, 
                           serialNumberHigh        = 496,
                           articleNumberLow        = 512, 
                           articleNumberHigh       = 528,
                           firmwareVersion         = 544,
                           calibrationFactor       = 560,
                           aperture                = 576,
                           wavelength              = 592,
                           tuningNumber            = 608,
                           dataModeNumber          = 624,
                           stateFlagsLow           = 640, 
                           stateFlagsHigh          = 656,
                           stopEventCode           = 672, 
                           stopFlagsLow            = 688, 
                           stopFlagsHigh           = 704,
                           runningTimeSeconds      = 752, 
                           runningTimeMinutes      = 768, 
                           runningTimeHours        = 784, 
                           runningTimeDays         = 800,
                           positionScale           = 1008,
                           /// <summary>
                           /// obnelinStatusWord 2048 = 0x800 lies outside the range of the other
                           /// modes, which end at positionScale 1008 = 0x3F0.
                           /// </summary>
                           obnelinStatusWord       = 2048
                         };

  /// <summary>
  /// dmSave 4080 = 0xFF0 has every bit from 4 through 11 set, while dmRecall is zero.
  /// </summary>
  public enum EPDMStorage { dmSave    = 4080,    // 0xFF0
                            dmRecall  = 0
                          };

  // position scale factor
  public enum EPPositionScaleFactor { changeScaleFactor = 2096, // 0x830
                                      /// <summary>
                                      /// scaleFactorOne through scaleFactorEighth step by 16 from
                                      /// 0x000 to 0x030, and changeScaleFactor 2096 = 0x830 equals
                                      /// 0x800 plus the largest of them, 0x030.
                                      /// </summary>
                                      scaleFactorOne    = 0,    // 0x000
                                      scaleFactorHalf   = 16,   // 0x010
                                      scaleFactorQuarter= 32,   // 0x020
                                      scaleFactorEighth = 48    // 0x030
                                    };
} // end of namespace OBNELIN.SPICE3.ScannerEnhancedProtocol
