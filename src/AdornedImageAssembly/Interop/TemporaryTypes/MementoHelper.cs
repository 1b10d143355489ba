/*
 * Converts a COM memento tree of named, unit-tagged items into a managed Memento plus a quantified
 * metadata record, and converts a managed Memento back into a COM memento. CreateMementoFromCom
 * reads the active beam, drops the top-level sections of the other beams, copies the remaining
 * items and recurses into sections through CreateDotNetMementoCollection. Each valid leaf inside a
 * section goes to CreateDotNetMementoCollectionHelper. That helper stores the raw item and, when
 * the lower-cased dotted path from GetMementoPath matches a known key, writes a typed value into
 * the metadata or into the thread-static scanning detector. The detector is created at the start
 * of each import and attached to the metadata at its end, so the helpers depend on running inside
 * that call. GetComMemento and CreateMementoCollectionForCom walk a managed tree the same way in
 * reverse and hand the result to the COM factory.
 */
namespace Rendario.Imaging
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Runtime.InteropServices;

    using Rendario.Common;
    using Rendario.Common.Metadata;
    using Rendario.Common.Metadata.Interfaces;
    using Rendario.Common.Metadata.Interfaces.Quantified;
    using Rendario.Common.Quantities;

    [Serializable()]
    class MementoHelper
    {
        /// <summary>
        /// Returns the filled metadata and passes the copied item tree out through memento. The
        /// metadata starts with defaults such as a new id, the machine name as acquisition server
        /// and the current time as start time, and matching items found in sections overwrite them.
        /// Only items nested in sections are mapped to metadata; top-level leaves are copied as raw
        /// items only.
        /// </summary>
        public static IMetadataQuantified CreateMementoFromCom(gen.IMemento comCollection, out Memento memento)
        {
            // The active beam decides which top-level beam sections are skipped below. A value
            // other than the three strings in the switch leaves the type at None, and then all
            // five beam sections are skipped.
            gen.IMementoItem mBeam = comCollection.Find("View.ActiveBeam");
            string strBeam = mBeam.Value.ToString();
            var type = BeamType.None;
            switch (strBeam)
            {
                case "Electron": type = BeamType.ElectronBeam; break;
                case "Ion": type = BeamType.IonBeam; break;
                case "Infrared": type = BeamType.InfraredBeam; break;
            }
            var ignoredBeams = GetIgnoredBeams(type);
            // Must be created before any section is walked, because the helper writes detector
            // settings into this thread-static field; it is added to the metadata's detector list
            // only after the walk finishes.
            scanningDetector = new ScanningDetectorQuantified();

            var volatileMetadata = new MetadataQuantified
            { 
                Core = new CoreQuantified(
                    id: Guid.NewGuid(),
                    version: "xT",
                    productVersion: "0"),
                Instrument = new InstrumentQuantified(
                    vendor: "RENDARIO Company",
                    instrumentID: string.Empty,
                    acquisitionServer: Environment.MachineName),
                Acquisition = new AcquisitionQuantified(
                    acquisitionStartDateTime: DateTime.Now) { BeamType = type }, 
            };
            // Every axis and both tilt angles start as NaN, so axes missing from the memento stay
            // NaN. The helper reads Tilt.Value when it rebuilds the position for a single axis,
            // and this setup gives it a value to read.
            volatileMetadata.StageSettings.StagePosition = new StagePositionQuantified(
                        x: new Length(Double.NaN),
                        y: new Length(Double.NaN),
                        z: new Length(Double.NaN),
                        rotation: new Angle(Double.NaN),
                        tilt: new TiltQuantified(new Angle(Double.NaN), new Angle(Double.NaN)));
            volatileMetadata.BinaryResult = new BinaryResultQuantified(
                            acqisitionUnit: AcquisitionUnit.Undefined,
                            compositionType: CompositionType.LM,
                            filterType: string.Empty);

            MementoItemCollection mic = new MementoItemCollection();
            foreach (gen.IMementoItem m in comCollection.Items)
            {
                // Top-level names are lower-cased before the lookup, so a section named EBeam or
                // ebeam is skipped alike. For example, with the ion beam active the EBeam section
                // is dropped, and only IBeam feeds the shared ebeam/ibeam mappings.
                if (ignoredBeams.Contains(m.Name.ToLower()))
                {
                    continue;
                }
                // Sections are rebuilt recursively into a fresh MementoItemSection. This is the
                // only route by which items reach the metadata mapping.
                if (m.Unit == gen.enMementoItemUnit.cMementoItemSection)
                {
                    mic.AddSection(m.Name, CreateDotNetMementoCollection(new MementoItemSection(), volatileMetadata, (gen.IMementoSection)m.Value));
                }
                else
                {
                    // Top-level leaves are copied without the Valid check or metadata mapping. The
                    // unit is converted by numeric value, so both unit enumerations must keep
                    // matching numbers.
                    mic.AddItem(m.Name, (MementoItemUnit)m.Unit, m.Value);
                }
            }

            memento = new Memento(mic);
            // Keeps the COM memento reachable until the walk over its items is done, so its
            // runtime wrapper is not collected while nested items from it are still being read.
            GC.KeepAlive(comCollection);

            volatileMetadata.Detectors.Add(scanningDetector);

            return volatileMetadata;
        }

        /// <summary>
        /// Returns the lower-case top-level section names to skip: every beam name except the one
        /// belonging to the given type. None skips all five names, and any value not handled here
        /// returns an empty list, so nothing is skipped.
        /// </summary>
        private static List<string> GetIgnoredBeams(BeamType beamType)
        {
            if (beamType == BeamType.ElectronBeam)
            {
                return new List<string>(new string[]{"ibeam", "obeam", "irbeam", "pbeam"});
            }
            else if (beamType == BeamType.IonBeam)
            {
                return new List<string>(new string[] { "ebeam", "obeam", "irbeam", "pbeam" });
            }
            else if (beamType == BeamType.InfraredBeam)
            {
                return new List<string>(new string[] { "ebeam", "ibeam", "obeam", "pbeam" });
            }
            else if (beamType == BeamType.IonOpticalBeam)
            {
                return new List<string>(new string[] { "ebeam", "ibeam", "irbeam", "pbeam" });
            }
            else if (beamType == BeamType.ElectronInfraredBeam)
            {
                return new List<string>(new string[] { "ebeam", "ibeam", "obeam", "irbeam" });
            }
            else if (beamType == BeamType.None)
            {
                return new List<string>(new string[] { "ebeam", "ibeam", "obeam", "irbeam", "pbeam" });
            }
            return new List<string>();
        }

        /// <summary>
        /// One detector per thread: CreateMementoFromCom assigns a new instance before walking, the
        /// helper fills it, and the same call adds it to the metadata. On a thread where no import
        /// has assigned it, the field is null and detector items fail inside the caller's catch.
        /// </summary>
        [ThreadStatic]
        private static ScanningDetectorQuantified scanningDetector;

        /// <summary>
        /// Copies the valid items of one COM section into coll, recursing into nested sections, and
        /// returns coll. Items whose Valid flag is not true are left out of both the copy and the
        /// metadata.
        /// </summary>
        private static MementoItemSection CreateDotNetMementoCollection(MementoItemSection coll, MetadataQuantified metadata, gen.IMementoSection mementoItems)
        {
            // The outer catch covers failures while enumerating the section itself. In that case
            // coll is returned holding whatever was added before the failure.
            try
            {
                foreach (gen.IMementoItem s in mementoItems.Items)
                {
                    // A failure on one item skips only that item, and its siblings are still
                    // processed. The helper adds the raw item before mapping it, so an item whose
                    // value fails its cast is still kept in the copy but leaves the metadata
                    // unchanged.
                    try
                    {
                        if (s.Valid == true)
                        {
                            if (s.Unit == gen.enMementoItemUnit.cMementoItemSection)
                            {
                                coll.AddSection(s.Name, CreateDotNetMementoCollection(new MementoItemSection(), metadata, (gen.IMementoSection)s.Value));
                            }
                            else
                            {
                                CreateDotNetMementoCollectionHelper(coll, metadata, s);
                            }
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
            return coll;
        }

        private static void CreateDotNetMementoCollectionHelper(MementoItemSection coll, MetadataQuantified metadata, gen.IMementoItem mItem)
        {
            coll.AddItem(mItem.Name, (MementoItemUnit)mItem.Unit, mItem.Value);

            // Lower-casing makes the case labels independent of the device's casing. For example,
            // EBeam.HighVoltage and ebeam.highvoltage both match ebeam.highvoltage.
            string path = GetMementoPath(mItem).ToLower();

            // Electron, ion and infrared labels share one target because only the active beam's
            // top-level section survives the filter in CreateMementoFromCom.
            switch (path)
            {
                case "view.username":
                    // These system and view strings replace the defaults set at creation. A
                    // non-string value throws and is skipped by the caller.
                    metadata.Core.UserID = (string)(mItem.Value);
                    break;
                case "system.acquisitionsoftware":
                    metadata.Instrument.AcquisitionServer = (string)(mItem.Value);
                    break;
                case "system.acquisitionsoftwareversion":
                    metadata.Instrument.AcquisitionServerVersion = (string)(mItem.Value);
                    break;
                case "system.instrumentserver":
                    metadata.Instrument.ControlSoftware = (string)(mItem.Value);
                    break;
                case "system.instrumentserverversion":
                    metadata.Instrument.ControlSoftwareVersion = (string)(mItem.Value);
                    break;
                case "system.type":
                    metadata.Instrument.InstrumentClass = (string)(mItem.Value);
                    break;
                case "system.systemtype":
                    metadata.Instrument.InstrumentModel = (string)(mItem.Value);
                    break;
                case "system.dnumber":
                    metadata.Instrument.InstrumentID = (string)(mItem.Value);
                    break;
                case "view.date":
                    // The boxed value must be a DateTime, and it replaces the start time set when
                    // the metadata was created.
                    metadata.Acquisition.AcquisitionDatetime = (DateTime)(mItem.Value);
                    break;
                case "view.activebeam":
                    // Spaces are removed before the case-sensitive name check, so a value such as
                    // Ion Beam matches the member IonBeam. An unmatched value leaves the beam type
                    // from the top-level lookup in place.
                    if (Enum.IsDefined(typeof(BeamType), ((string)(mItem.Value)).Replace(" ",string.Empty)))
                    {
                        metadata.Acquisition.BeamType = (BeamType)(Enum.Parse(typeof(BeamType), ((string)(mItem.Value)).Replace(" ", string.Empty)));
                    }
                    break;
                case "ebeam.source":
                case "ibeam.source":
                    if (Enum.IsDefined(typeof(SourceType), ((string)(mItem.Value)).Replace(" ", string.Empty)))
                    {
                        // Electron and ion sections write the same SourceType. Spaces are stripped
                        // first, and an unmatched name leaves the source type unchanged.
                        metadata.Acquisition.SourceType = (SourceType)(Enum.Parse(typeof(SourceType), ((string)(mItem.Value)).Replace(" ", string.Empty)));
                    }
                    break;
                case "ebeam.sourcetilt.x":
                case "ibeam.sourcetilt.x":
                    // Each axis rebuilds the point and keeps the other coordinate, or NaN if none
                    // is set yet, so x and y may arrive in either order. For example, x 0.5 first
                    // gives (0.5, NaN), and then y 0.2 gives (0.5, 0.2). Scan field, beam shift,
                    // stigmator and pixel size follow the same pattern.
                    metadata.Optics.GunTiltRaw = new System.Windows.Point((double)mItem.Value, metadata.Optics.GunTiltRaw.HasValue ? metadata.Optics.GunTiltRaw.Value.Y : Double.NaN);
                    break;
                case "ebeam.sourcetilt.y":
                case "ibeam.sourcetilt.y":
                    metadata.Optics.GunTiltRaw = new System.Windows.Point(metadata.Optics.GunTiltRaw.HasValue ? metadata.Optics.GunTiltRaw.Value.X : Double.NaN, (double)mItem.Value);
                    break;
                case "ebeam.highvoltage":
                case "ibeam.highvoltage":
                    metadata.Optics.AccelerationVoltage = new Voltage((double)mItem.Value);
                    break;
                case "ebeam.beamdeceleration.stagebias":
                case "ibeam.beamdeceleration.stagebias":
                    metadata.Optics.DecelerationVoltage = new Voltage((double)mItem.Value);
                    break;
                case "ebeam.emissioncurrent":
                case "ibeam.emissioncurrent":
                    metadata.Optics.EmissionCurrent = new Current((double)mItem.Value);
                    break;
                case "ebeam.current":
                case "ibeam.current":
                    metadata.Optics.BeamCurrent = new Current((double)mItem.Value);
                    break;
                case "ebeam.scanfield.width":
                case "ibeam.scanfield.width":
                case "irbeam.scanfield.width":
                    metadata.Optics.FullScanFieldOfView = new Point<Length>(new Length((double)mItem.Value), metadata.Optics.FullScanFieldOfView.HasValue ? metadata.Optics.FullScanFieldOfView.Value.Y : new Length(Double.NaN));
                    break;
                case "ebeam.scanfield.height":
                case "ibeam.scanfield.height":
                case "irbeam.scanfield.height":
                    metadata.Optics.FullScanFieldOfView = new Point<Length>(metadata.Optics.FullScanFieldOfView.HasValue ? metadata.Optics.FullScanFieldOfView.Value.X : new Length(Double.NaN), new Length((double)mItem.Value));
                    break;
                case "ebeam.workingdistance":
                case "ibeam.workingdistance":
                case "irbeam.workingdistance":
                    metadata.Optics.WorkingDistance = new Length((double)mItem.Value);
                    break;
                case "ebeam.eucworkingdistance":
                case "ibeam.eucworkingdistance":
                    metadata.Optics.EucentricWorkingDistance = new Length((double)mItem.Value);
                    break;
                case "ebeam.shift.x":
                case "ibeam.shift.x":
                    metadata.Optics.BeamShift = new Point<Length>(new Length((double)mItem.Value), metadata.Optics.BeamShift.HasValue ? metadata.Optics.BeamShift.Value.Y : new Length(Double.NaN));
                    break;
                case "ebeam.shift.y":
                case "ibeam.shift.y":
                    metadata.Optics.BeamShift = new Point<Length>(metadata.Optics.BeamShift.HasValue ? metadata.Optics.BeamShift.Value.X : new Length(Double.NaN), new Length((double)mItem.Value));
                    break;
                case "ebeam.tiltcorrection":
                    metadata.Optics.SampleTiltCorrectionOn = (bool)mItem.Value;
                    break;
                case "ebeam.tiltcorrectionangle":
                    metadata.Optics.SamplePreTiltAngle = new Angle((double)mItem.Value);
                    break;
                case "ebeam.stigmator.x":
                case "ibeam.stigmator.x":
                    metadata.Optics.StigmatorRaw = new System.Windows.Point((double)mItem.Value, metadata.Optics.StigmatorRaw.HasValue ? metadata.Optics.StigmatorRaw.Value.Y : Double.NaN);
                    break;
                case "ebeam.stigmator.y":
                case "ibeam.stigmator.y":
                    metadata.Optics.StigmatorRaw = new System.Windows.Point(metadata.Optics.StigmatorRaw.HasValue ? metadata.Optics.StigmatorRaw.Value.X : Double.NaN, (double)mItem.Value);
                    break;
                case "ebeam.semopticalmode":
                case "ibeam.semopticalmode":
                    metadata.Optics.OpticalMode = (string)(mItem.Value);
                    break;
                case "ebeam.lensmode":
                    // Unlike the beam and source cases, the value is checked as given, with no
                    // spaces removed, before it is parsed as a string.
                    if (Enum.IsDefined(typeof(ObjectiveLensMode), mItem.Value))
                    {
                        metadata.Optics.ObjectiveLensMode = (ObjectiveLensMode)Enum.Parse(typeof(ObjectiveLensMode), (string)mItem.Value);
                    }
                    break;
                case "ebeam.crossover":
                    metadata.Optics.CrossOverOn = (bool)mItem.Value;
                    break;
                case "ebeam.aperture.diameter":
                case "ibeam.aperture.diameter":
                    // Each diameter item appends a new aperture with instance index 1 rather than
                    // replacing an earlier entry.
                    metadata.Optics.Apertures.Add(new ApertureQuantified(
                        instanceIndex: 1,
                        type: null,
                        diameter: new Length((double)mItem.Value),
                        quality: null));
                    break;
                case "ebeam.position.x":
                case "ibeam.position.x":
                case "irbeam.position.x":
                    // StagePositionQuantified is rebuilt whole for each axis, copying the other
                    // four fields from the current position. This relies on the NaN position set
                    // up in CreateMementoFromCom, whose Tilt has a value.
                    metadata.StageSettings.StagePosition = new StagePositionQuantified(x: new Length((double)mItem.Value), y: metadata.StageSettings.StagePosition.Y, z: metadata.StageSettings.StagePosition.Z, rotation: metadata.StageSettings.StagePosition.Rotation, tilt: metadata.StageSettings.StagePosition.Tilt.Value);
                    break;
                case "ebeam.position.y":
                case "ibeam.position.y":
                case "irbeam.position.y":
                    metadata.StageSettings.StagePosition = new StagePositionQuantified(x: metadata.StageSettings.StagePosition.X, y: new Length((double)mItem.Value), z: metadata.StageSettings.StagePosition.Z, rotation: metadata.StageSettings.StagePosition.Rotation, tilt: metadata.StageSettings.StagePosition.Tilt.Value);
                    break;
                case "ebeam.position.z":
                case "ibeam.position.z":
                case "irbeam.position.z":
                    metadata.StageSettings.StagePosition = new StagePositionQuantified(x: metadata.StageSettings.StagePosition.X, y: metadata.StageSettings.StagePosition.Y, z: new Length((double)mItem.Value), rotation: metadata.StageSettings.StagePosition.Rotation, tilt: metadata.StageSettings.StagePosition.Tilt.Value);
                    break;
                case "ebeam.position.rotation":
                case "ibeam.position.rotation":
                case "irbeam.position.rotation":
                    metadata.StageSettings.StagePosition = new StagePositionQuantified(x: metadata.StageSettings.StagePosition.X, y: metadata.StageSettings.StagePosition.Y, z: metadata.StageSettings.StagePosition.Z, rotation: new Angle((double)mItem.Value), tilt: metadata.StageSettings.StagePosition.Tilt.Value);
                    break;
                case "ebeam.position.tilt":
                case "ibeam.position.tilt":
                case "irbeam.position.tilt":
                    // Tilt maps to the alpha angle and carries the beta angle over; betatilt below
                    // does the reverse.
                    metadata.StageSettings.StagePosition = new StagePositionQuantified(x: metadata.StageSettings.StagePosition.X, y: metadata.StageSettings.StagePosition.Y, z: metadata.StageSettings.StagePosition.Z, rotation: metadata.StageSettings.StagePosition.Rotation, tilt: new TiltQuantified(alpha: new Angle((double)mItem.Value), beta: metadata.StageSettings.StagePosition.Tilt.Value.Beta));
                    break;
                case "ebeam.position.betatilt":
                case "ibeam.position.betatilt":
                case "irbeam.position.betatilt":
                    metadata.StageSettings.StagePosition = new StagePositionQuantified(x: metadata.StageSettings.StagePosition.X, y: metadata.StageSettings.StagePosition.Y, z: metadata.StageSettings.StagePosition.Z, rotation: metadata.StageSettings.StagePosition.Rotation, tilt: new TiltQuantified(alpha: metadata.StageSettings.StagePosition.Tilt.Value.Alpha, beta: new Angle((double)mItem.Value)));
                    break;
                case "specimen.temperature":
                    metadata.StageSettings.HolderTemperature = new Temperature((double)mItem.Value);
                    break;
                case "ebeam.dwelltime":
                case "ibeam.dwelltime":
                    metadata.ScanSettings.DwellTime = new Time((double)mItem.Value);
                    break;
                case "ebeam.resolution.x":
                case "ibeam.resolution.x":
                case "irbeam.resolution.x":
                    // Width and height are set separately on a new Size, keeping the other
                    // dimension as ScanSize already held it.
                    metadata.ScanSettings.ScanSize = new Size(Convert.ToInt32(mItem.Value), metadata.ScanSettings.ScanSize.Height);
                    break;
                case "ebeam.resolution.y":
                case "ibeam.resolution.y":
                case "irbeam.resolution.y":
                    metadata.ScanSettings.ScanSize = new Size(metadata.ScanSettings.ScanSize.Width, Convert.ToInt32(mItem.Value));
                    break;
                case "ebeam.mainslock":
                case "ibeam.mainslock":
                    metadata.ScanSettings.MainsLockOn = (bool)mItem.Value;
                    break;
                case "ebeam.linetime":
                case "ibeam.linetime":
                    metadata.ScanSettings.LineTime = new Time((double)mItem.Value);
                    break;
                case "ebeam.lineintegration":
                case "ibeam.lineintegration":
                    // Unboxing to int needs a boxed Int32. Other numeric types throw, and the
                    // caller's catch skips the item.
                    metadata.ScanSettings.LineIntegrationCount = (int)mItem.Value;
                    break;
                case "ebeam.scaninterlacing":
                case "ibeam.scaninterlacing":
                    metadata.ScanSettings.LineInterlacing = (int)mItem.Value;
                    break;
                case "ebeam.frametime":
                case "ibeam.frametime":
                    metadata.ScanSettings.FrameTime = new Time((double)mItem.Value);
                    break;
                case "ebeam.scanrotation":
                case "ibeam.scanrotation":
                    metadata.ScanSettings.ScanRotation = new Angle((double)mItem.Value);
                    break;
                case "chamber.pressure":
                    metadata.VacuumProperties.SamplePressure = new Pressure((double)mItem.Value);
                    break;
                case "chamber.mode":
                    // As with lens mode, the value is checked as given, with no spaces removed.
                    if (Enum.IsDefined(typeof(VacuumMode), mItem.Value))
                    {
                        metadata.VacuumProperties.VacuumMode = (VacuumMode)Enum.Parse(typeof(VacuumMode), (string)mItem.Value);
                    }
                    break;
                case "vacuum.chpressure":
                    metadata.VacuumProperties.ProjectionChamberPressure = new Pressure((double)mItem.Value);
                    break;
                // These write to the thread-static detector instead of the metadata.
                // GetMementoPath cuts any path under Detectors to Detectors plus the leaf name, so
                // settings from every detector subsection land on this one detector, and a later
                // subsection overwrites an earlier one's values.
                case "view.detector":
                case "detectors.name":
                    // Name and type are both set from the same string.
                    scanningDetector.DetectorName = (string)mItem.Value;
                    scanningDetector.DetectorType = (string)mItem.Value;
                    break;
                case "view.detectormode":
                case "detectors.mode":
                    scanningDetector.Signal = (string)(mItem.Value);
                    break;
                // Contrast and gain feed the same Gain value, as brightness and offset both feed
                // Offset; whichever item comes last wins.
                case "detectors.contrast":
                case "detectors.gain":
                    scanningDetector.Gain = new Magnitude((double)mItem.Value);
                    break;
                case "detectors.brightness":
                case "detectors.offset":
                    scanningDetector.Offset = new Voltage((double)mItem.Value);
                    break;
                case "detectors.enhancedcontrast":
                    scanningDetector.EnhancedGain = new Magnitude((double)mItem.Value);
                    break;
                case "detectors.gridvoltage":
                    scanningDetector.GridVoltage = new Voltage((double)mItem.Value);
                    break;
                case "detectors.suctiontubevoltage":
                    scanningDetector.SuctionTubeVoltage = new Voltage((double)mItem.Value);
                    break;
                case "detectors.frontendvoltage":
                    scanningDetector.FrontEndVoltage = new Voltage((double)mItem.Value);
                    break;
                case "gis.port1.port":
                case "gis.port2.port":
                case "gis.port3.port":
                case "gis.port4.port":
                case "gis.port5.port":
                case "gis.port6.port":
                    // One entry is appended per port item, named after the item's parent section
                    // and given a fixed needle state.
                    metadata.GasInjectionSystems.Add(new GisQuantified(mItem.Parent.Name, NeedleState.NotCommected, (string)(mItem.Value)));
                    break;
                case "view.filtertype":
                    metadata.BinaryResult.FilterType = (string)(mItem.Value);
                    break;
                case "view.filtercount":
                    // Convert.ToInt32 accepts any numeric or numeric-string value here, unlike the
                    // unboxing casts used for line integration.
                    metadata.BinaryResult.FilterFrameCount = Convert.ToInt32(mItem.Value);
                    break;
                case "ebeam.pixelsize.width":
                case "ibeam.pixelsize.width":
                    // PixelSize is typed as Point<Quantity>, but both components written here are
                    // Length values.
                    metadata.BinaryResult.PixelSize = new Point<Quantity>(new Length((double)mItem.Value), metadata.BinaryResult.PixelSize.HasValue ? metadata.BinaryResult.PixelSize.Value.Y : new Length(Double.NaN));
                    break;
                case "ebeam.pixelsize.height":
                case "ibeam.pixelsize.height":
                    metadata.BinaryResult.PixelSize = new Point<Quantity>(metadata.BinaryResult.PixelSize.HasValue ? metadata.BinaryResult.PixelSize.Value.X : new Length(Double.NaN), new Length((double)mItem.Value));
                    break;
                case "view.lut.gamma":
                    metadata.BinaryResult.Gamma = Convert.ToDouble(mItem.Value);
                    break;
            }
        }

        /// <summary>
        /// Builds the dotted path from the root down by prefixing each ancestor's name. For
        /// example, an item HighVoltage under a top-level section EBeam gives EBeam.HighVoltage.
        /// The Detectors test is ordinal and case-sensitive and runs before the caller lower-cases
        /// the result.
        /// </summary>
        private static string GetMementoPath(gen.IMementoItem mItem)
        {
            gen.IMementoItem mParent = mItem.Parent;
            string path = mItem.Name;
            while (mParent != null)
            {
                path = mParent.Name + "." + path;
                mParent = mParent.Parent;
            }
            // Any path under Detectors is cut to Detectors plus the leaf name, dropping the
            // detector subsection, so Detectors.Det1.Contrast becomes Detectors.Contrast.
            if (path.StartsWith("Detectors", StringComparison.Ordinal))
            {
                path = "Detectors." + mItem.Name;
            }
            return path;
        }

        /// <summary>
        /// Builds a COM memento from a managed Memento, the reverse of CreateMementoFromCom.
        /// Top-level leaves are added with their unit cast by numeric value, and sections are
        /// rebuilt recursively. Unlike the import path, nothing is filtered and no exception is
        /// caught, so one failing item stops the whole conversion.
        /// </summary>
        public static gen.IMemento GetComMemento(Memento m)
        {
            //First set up a new Memento
            gen.MementoItemCollection mc = new gen.MementoItemCollection();
            foreach (MementoItem ev in m.Items.Values)
            {
                if (ev.Unit == MementoItemUnit.MementoSection)
                {
                    mc.AddSection(ev.Name, CreateMementoCollectionForCom(new gen.MementoItemCollection(), (MementoItemSection)ev.Value));
                }
                else
                {
                    mc.AddItem(ev.Name, (gen.enMementoItemUnit)ev.Unit, ev.Value);
                }
            }

            //Next, create a Memento
            gen.MementoFactory factory = new gen.MementoFactory();
            return factory.CreateMemento(mc);
        }

        /// <summary>
        /// Fills coll from one managed section, recursing into nested sections with a fresh
        /// collection for each. It returns coll so the caller can add it as a named section.
        /// </summary>
        private static gen.MementoItemCollection CreateMementoCollectionForCom(gen.MementoItemCollection coll, MementoItemSection mementoItems)
        {
            foreach (MementoItem s in mementoItems.Values)
            {
                if (s.Unit == MementoItemUnit.MementoSection)
                {
                    coll.AddSection(s.Name, CreateMementoCollectionForCom(new gen.MementoItemCollection(), (MementoItemSection)s.Value));
                }
                else
                {
                    coll.AddItem(s.Name, (gen.enMementoItemUnit)s.Unit, s.Value);
                }
            }

            return coll;
        }
    }
}
