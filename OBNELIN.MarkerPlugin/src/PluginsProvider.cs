/*
 * Gives the host, through IPluginsProvider, the fixed list of types this assembly contributes:
 * automations and copy or tiling job elements, markable shapes and graphics, laser device drivers
 * from several vendor namespaces, a scan controller, a scan head, a serial controller and export
 * converters. The list holds Type objects rather than instances, so whatever reads it decides when
 * and how to create each plugin. The list is built once for each provider instance and is the
 * provider's only state.
 */
using System;
using System.Collections.Generic;
using OBNELIN.Marker.Plugin;
using OBNELIN.MarkerPlugin.Devices.Laser;
using OBNELIN.MarkerPlugin.Devices.Laser.Coherent;
using OBNELIN.MarkerPlugin.Devices.Laser.IPG;
using OBNELIN.MarkerPlugin.Devices.Laser.IPG.YLP;
using OBNELIN.MarkerPlugin.Devices.Laser.JPT;
using OBNELIN.MarkerPlugin.Devices.Laser.Lumentum;
using OBNELIN.MarkerPlugin.Devices.Laser.NLight;
using OBNELIN.MarkerPlugin.Devices.Laser.SPI;
using OBNELIN.MarkerPlugin.Devices.ScanController.SPICE3;
using OBNELIN.MarkerPlugin.Devices.ScanHead;
using OBNELIN.MarkerPlugin.Devices.SerialController;
using OBNELIN.MarkerPlugin.Exporters;
using OBNELIN.MarkerPlugin.JobElements;

namespace OBNELIN.MarkerPlugin {

  /// <summary>
  /// Beyond the list the class has no logic; the host receives only what PluginTypes contains.
  /// </summary>
  public class PluginsProvider : IPluginsProvider {

    /// <summary>
    /// The property is get-only but returns a mutable List, so entries can still be added or
    /// removed through IList. To make a new plugin class available, add its typeof here. Entries
    /// are grouped loosely: job elements first, then devices, then exporters, with one automation
    /// after the exporters.
    /// </summary>
    public IList<Type> PluginTypes { get; } = new List<Type> {
      typeof( ArmLaserAutomation ),
      typeof( ClusterCopy ),
      typeof( DelayAutomation ),
      typeof( DialogAutomation ),
      typeof( MarkableBarcode ),
      typeof( MarkableBitmap ),
      typeof( MarkableCircle ),
      typeof( MarkableDrill ),
      typeof( MarkableDynamicVectorGraphic ),
      typeof( MarkableEllipse ),
      typeof( MarkableHelix ),
      typeof( MarkableLine ),
      typeof( MarkablePolygon ),
      typeof( MarkablePolyLine ),
      typeof( MarkableRectangle ),
      typeof( MarkableSolid ),
      typeof( MarkableSpiral ),
      typeof( MarkableText ),
      typeof( MarkableVectorGraphic ),
      typeof( MarkableExtrudedVectorGraphic ),
      typeof( MatrixCopy ),
      typeof( PolarCopy ),
      typeof( SendEnhancedCommandAutomation ),
      typeof( SendScanControllerCommandAutomation ),
      typeof( Tiler ),
      typeof( WaitForExternalStartAutomation ),
      typeof( WaitPortAutomation ),
      typeof( WritePortAutomation ),
      typeof( WriteTextSerialPortAutomation ),
      typeof( ZShifter ),
      typeof( CoherentHighLightARMLaserDevice ),
      typeof( YLPAPDLaserDevice ),
      typeof( IPGBasicLaserDevice ),
      typeof( YLSAMBLaserDevice ),
      typeof( JptMopaLaserDevice ),
      typeof( NLightAfxLaserDevice ),
      typeof( NLightSfxLaserDevice ),
      typeof( NLightCflLaserDevice ),
      typeof( SPIExtendedLaserDevice ),
      typeof( CO2LaserDevice ),
      typeof( GenericLaserDevice ),
      typeof( GenericSerialLaserDevice ),
      typeof( GenericDigitalLaserDevice ),
      typeof( YAGLaserDevice ),
      typeof( LumentumPicoBlade3LaserDevice ),
      typeof( SPICE3Device ),
      typeof( GenericScanHead ),
      typeof( SystemSerialController ),
      typeof( CgmExportJobDefinitionConverter ),
      typeof( DxfExportJobDefinitionConverter ),
      typeof( EmfExportJobDefinitionConverter ),
      typeof( PdfExportJobDefinitionConverter ),
      typeof( PltExportJobDefinitionConverter ),
      typeof( PngExportJobDefinitionConverter ),
      typeof( PngExportJobDefinitionConverter ),
      typeof( WaitForCommandAutomation ),
    };


  }

}
