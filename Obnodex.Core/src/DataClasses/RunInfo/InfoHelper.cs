/*
 * Builds the run-information model from a parsed run in a single pass through CreateInfoFromRun.
 * It reads the run's metadata, splits fields that are joined with tabs, copies keyed entries
 * through ToString, and turns column-keyed calibration and assay tables into one object per row.
 * Calibration tables are sorted first by name and then by which column keys they carry, and
 * calibrator rows go into a combined list plus a list for their instrument kind. Per-well errors
 * are flattened out of plates and locations. Nothing is kept between calls; each call creates and
 * returns new model objects.
 */
using Obnodex.Core.LuminexCsv.Models;
using System;

namespace Obnodex.Core.DataClasses.RunInfo
{
    /// <summary>
    /// Holds no fields, so calls for different runs are independent; the one method builds every
    /// section from its argument alone.
    /// </summary>
    public static class InfoHelper
    {
        /// <summary>
        /// The run itself must not be null, because run.DataIntegrity and run.Plates are read
        /// without a null check. RunMetaData may be null: then each metadata-based string stays
        /// null, the combined calibration lists and the kit and lot lists stay empty with their
        /// flags false, and the integrity message is still set. Sections are filled in this order:
        /// system, batch/sample, calibration, assay/lot, warnings. They are then wrapped in one
        /// InfoDataModel.
        /// </summary>
        public static InfoDataModel CreateInfoFromRun(RunModel run)
        {
            // system data
            var sysData = new SystemDataModel();
            // batch/sample data
            var batchData = new BatchSampleDataModel();
            // notes data
            var notesData = new NotesDataModel();
            // calibration data
            var calData = new CalibrationDataModel();
            // assay and lot data
            var assayLotData = new AssayLotDataModel();
            // warnings and errors
            var warningsErrorsData = new WarningsAndErrorsDataModel();

            // Program is a tab-separated line of which only the first and third fields are used.
            // For the text P, x, T joined by tabs, Program becomes P, InstrumentType becomes T,
            // and x is dropped.
            if (run.RunMetaData?.Program != null)
            {
                var programs = run.RunMetaData.Program.Split('\t');
                // Split always returns at least one element, so Program is set whenever the source
                // text is non-null; text without tabs is copied whole.
                if (programs != null && programs.Length > 0)
                {
                    sysData.Program = programs[0];
                }

                // InstrumentType needs at least three fields. With one or two fields it stays null
                // while Program is still set.
                if (programs != null && programs.Length > 2)
                {
                    sysData.InstrumentType = programs[2];
                }
            }

            // Build and Date are copied as raw text. Both are null when RunMetaData is null, which
            // is why the next step checks for null before calling Replace.
            sysData.Build = run.RunMetaData?.Build;
            sysData.CsvFileCreateDate = run.RunMetaData?.Date;

            if (sysData.CsvFileCreateDate != null)
            {
                // The date arrives with its parts separated by tabs. Each tab becomes a space so
                // the value shows on one line; a date and a time joined by a tab become "date
                // time".
                sysData.CsvFileCreateDate = sysData.CsvFileCreateDate.Replace('\t', ' ');
            }

            // Serial number, operator, computer name and country code are copied unchanged, and
            // all are null when RunMetaData is null.
            sysData.InstrumentSN = run.RunMetaData?.SN;
            sysData.Operator = run.RunMetaData?.Operator;
            sysData.ComputerName = run.RunMetaData?.ComputerName;
            sysData.CountryCode = run.RunMetaData?.Country_Code;
            // The flag is the inverse of run.DataIntegrity: intact data means the file was not
            // modified outside the program.
            sysData.CsvFileWasModifiedOutsideProgram = !run.DataIntegrity;
            // The full absolute path is stored, not just the file name.
            sysData.CsvFileName = run.RunMetaData?.AbsoluteFilePath;

            // The branch reads the same DataIntegrity value as the flag above, so the flag and the
            // message always agree.
            if (!run.DataIntegrity)
            {
                // Program is set earlier in this method, so this step must stay after it. A null
                // Program is inserted as nothing by the interpolation, leaving the quotes empty.
                sysData.CsvFileIntegrityMessage = $"Warning! File was modified externally from '{sysData.Program}' prior to import.";
            }
            else
            {
                sysData.CsvFileIntegrityMessage = $"File was unmodifed prior to import.";
            }

            // batch and sample data

            batchData.BatchName = run.RunMetaData?.Batch;
            // The batch, protocol and sample strings below are plain copies with no splitting;
            // each is null when RunMetaData is null.
            batchData.BatchVersion = run.RunMetaData?.Version;
            batchData.ProtocolName = run.RunMetaData?.ProtocolName;
            batchData.ProtocolVersion = run.RunMetaData?.ProtocolVersion;
            batchData.ProtocolDescription = run.RunMetaData?.ProtocolDescription;
            batchData.ProtocolDevelopingCompany = run.RunMetaData?.ProtocolDevelopingCompany;
            batchData.SampleVolume = run.RunMetaData?.SampleVolume;
            batchData.SampleWash = run.RunMetaData?.SampleWash;
            batchData.BatchStartTime = run.RunMetaData?.BatchStartTime;
            batchData.BatchStopTime = run.RunMetaData?.BatchStopTime;
            batchData.BatchDescription = run.RunMetaData?.BatchDescription;

            // ProtocolPlate is read by key, and each key is used only when present. A missing
            // Name, Type or Plates key leaves that property null instead of failing the whole
            // build. Values become text through ToString.
            if (run.RunMetaData?.ProtocolPlate != null)
            {
                if (run.RunMetaData.ProtocolPlate.ContainsKey("Name"))
                {
                    batchData.ProtocolPlateName = run.RunMetaData.ProtocolPlate["Name"].ToString();
                }

                if (run.RunMetaData.ProtocolPlate.ContainsKey("Type"))
                {
                    batchData.ProtocolPlateType = run.RunMetaData.ProtocolPlate["Type"].ToString();
                }

                // The Plates entry is stored as text, like every other field of the batch model;
                // it is not parsed into a number.
                if (run.RunMetaData.ProtocolPlate.ContainsKey("Plates"))
                {
                    batchData.ProtocolPlateCount = run.RunMetaData.ProtocolPlate["Plates"].ToString();
                }
            }

            // ProtocolMicrosphere follows the same pattern: Map, Type and Count are copied as text
            // when the key exists and otherwise left null.
            if (run.RunMetaData?.ProtocolMicrosphere != null)
            {
                if (run.RunMetaData.ProtocolMicrosphere.ContainsKey("Map"))
                {
                    batchData.ProtocolMicrosphereMap = run.RunMetaData.ProtocolMicrosphere["Map"].ToString();
                }

                if (run.RunMetaData.ProtocolMicrosphere.ContainsKey("Type"))
                {
                    batchData.ProtocolMicrosphereType = run.RunMetaData.ProtocolMicrosphere["Type"].ToString();
                }

                if (run.RunMetaData.ProtocolMicrosphere.ContainsKey("Count"))
                {
                    batchData.ProtocolMicrosphereCount = run.RunMetaData.ProtocolMicrosphere["Count"].ToString();
                }
            }


            // Reporter gain, normalization bead id, DD gate and sample timeout are copied
            // unchanged.
            batchData.ProtocolReporterGain = run.RunMetaData?.ProtocolReporterGain;
            batchData.NormalizationBeadId = run.RunMetaData?.NormBead;
            batchData.DDGate = run.RunMetaData?.DDGate;
            batchData.SampleTimeout = run.RunMetaData?.SampleTimeout;

            // ProtocolHeater	Enable/disable	Temp
            var protHeater = run.RunMetaData?.ProtocolHeater;
            // Without a heater line ProtocolHeaterTemp stays null.
            if (protHeater != null)
            {
                // Splitting on tab separates the enable/disable part from the temperature,
                // following the layout noted above.
                var splitHeater = protHeater.Split("\t");

                // A single field is used as the temperature value itself.
                if (splitHeater.Length == 1)
                {
                    batchData.ProtocolHeaterTemp = splitHeater[0];
                }
                else if (splitHeater.Length == 2)
                {
                    // With two fields the first is the enable/disable part and is dropped; fields
                    // E and 45 give 45. Three or more fields match neither branch, so
                    // ProtocolHeaterTemp stays null.
                    batchData.ProtocolHeaterTemp = splitHeater[1];
                }
            }

            // Samples is also tab-separated. Field 0 is the sample count and fields 2 and 3
            // together form the minimum-events text; field 1 is not used.
            var samples = run.RunMetaData?.Samples;
            if (samples != null)
            {
                var splitSamples = samples.Split("\t");
                // The result of Split always has at least one element, so SamplesCount gets the
                // first field, or the whole string if there are no tabs.
                if (splitSamples.Length > 0)
                {
                    batchData.SamplesCount = splitSamples[0];
                }

                // MinEvents needs at least four fields. With fewer fields it stays null even
                // though SamplesCount is set.
                if (splitSamples.Length > 3)
                {
                    // Fields 12, x, 50, y give SamplesCount "12" and MinEvents "50 y".
                    batchData.MinEvents = $"{splitSamples[2]} {splitSamples[3]}";
                }
            }

            // calibration data

            calData.CalibrationResults.Clear();

            // Each key/value entry of the most recent calibration and verification results becomes
            // one row, with the key as Description and the value as Result. Rows keep the order in
            // which the source enumerates.
            if (run.RunMetaData?.MostRecentCalibrationAndVerificationResults != null)
            {
                foreach (var calRes in run.RunMetaData.MostRecentCalibrationAndVerificationResults)
                {
                    calData.CalibrationResults.Add(new CalibrationResult
                    {
                        Description = calRes.Key,
                        Result = calRes.Value
                    });
                }
            }
            
            // The combined calibrator lists and their Has flags are reset before the CALInfo pass.
            // The flags therefore reflect only rows added by this pass.
            calData.ClassificationCalibrators.Clear();
            calData.Calibrators.Clear();
            calData.ReporterCalibrators.Clear();
            // Each flag starts false and is raised only inside a branch that matched, so a run
            // without that calibrator kind reports false.
            calData.HasClassificationCalibrators = false;
            calData.HasCalibrators = false;
            calData.HasReporterCalibrators = false;

            // Each CALInfo entry holds a name and a column-keyed table. Each key maps to an
            // indexable list of values, and position i across those lists forms one calibrator
            // row.
            if (run.RunMetaData?.CALInfo != null)
            {
                // Entries are handled one at a time. Several entries of the same kind add to the
                // same lists rather than replacing earlier rows.
                foreach (var calInfo in run.RunMetaData.CALInfo)
                {
                    // Classification calibrators match by substring, so any name containing that
                    // phrase qualifies. The other two kinds need an exact name match, and an entry
                    // matching none of the three is skipped.
                    if (calInfo.CalibrationName.Contains("Classification Calibrator"))
                    {
                        // 3D
                        if (calInfo.CalibrationData.ContainsKey("CL3Temp"))
                        {
                            // The CL3Temp column picks this branch, and it is checked before the
                            // IntelliFlex column, so a table holding both is read as 3D. The row
                            // count comes from the Lot column, so Lot must be present. Every other
                            // present column is read at the same index i and needs at least as
                            // many entries as Lot.
                            for (var i = 0; i < calInfo.CalibrationData["Lot"].Count; i++)
                            {
                                // A new object is created for each row. A column missing from the
                                // table leaves that property at its default value.
                                var classCal = new ThreeDClassificationCalibrator();

                                if (calInfo.CalibrationData.ContainsKey("Lot"))
                                {
                                    classCal.Lot = calInfo.CalibrationData["Lot"][i];
                                }

                                // Each optional column has its own ContainsKey guard, so a table
                                // that omits, for example, ExpirationDate still produces rows with
                                // the other values filled in.
                                if (calInfo.CalibrationData.ContainsKey("ExpirationDate"))
                                {
                                    classCal.ExpirationDate = calInfo.CalibrationData["ExpirationDate"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("CalibrationTime"))
                                {
                                    classCal.CalibrationTime = calInfo.CalibrationData["CalibrationTime"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("DDTemp"))
                                {
                                    classCal.DDTemp = calInfo.CalibrationData["DDTemp"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("CL1Temp"))
                                {
                                    classCal.CL1Temp = calInfo.CalibrationData["CL1Temp"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("CL2Temp"))
                                {
                                    classCal.CL2Temp = calInfo.CalibrationData["CL2Temp"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("CL3Temp"))
                                {
                                    classCal.CL3Temp = calInfo.CalibrationData["CL3Temp"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("DDVolts"))
                                {
                                    classCal.DDVolts = calInfo.CalibrationData["DDVolts"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("CL1Volts"))
                                {
                                    classCal.CL1Volts = calInfo.CalibrationData["CL1Volts"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("CL2Volts"))
                                {
                                    classCal.CL2Volts = calInfo.CalibrationData["CL2Volts"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("CL3Volts"))
                                {
                                    classCal.CL3Volts = calInfo.CalibrationData["CL3Volts"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("DDRVal"))
                                {
                                    classCal.DDRVal = calInfo.CalibrationData["DDRVal"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("CL1RVal"))
                                {
                                    classCal.CL1RVal = calInfo.CalibrationData["CL1RVal"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("CL2RVal"))
                                {
                                    classCal.CL2RVal = calInfo.CalibrationData["CL2RVal"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("CL3RVal"))
                                {
                                    classCal.CL3RVal = calInfo.CalibrationData["CL3RVal"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("Result"))
                                {
                                    classCal.Result = calInfo.CalibrationData["Result"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("MachineSerialNo"))
                                {
                                    classCal.MachineSerialNo = calInfo.CalibrationData["MachineSerialNo"][i];
                                }

                                // Each row is added to both the combined list and the 3D-only
                                // list, so the combined count covers every instrument kind.
                                calData.ClassificationCalibrators.Add(classCal);
                                calData.ClassificationCalibrators_ThreeD.Add(classCal);
                            }
                        }
                        // IntelliFlex
                        else if (calInfo.CalibrationData.ContainsKey("CL1 Calibrated"))
                        {
                            // Reached only when CL3Temp is absent and "CL1 Calibrated" is present.
                            // Rows are again counted by the Lot column.
                            for (var i = 0; i < calInfo.CalibrationData["Lot"].Count; i++)
                            {
                                // This row type stores Calibrated and Final Volts values per
                                // channel in place of the Temp, Volts and RVal columns used by the
                                // 3D and LX rows.
                                var classCal = new IntelliflexClassificationCalibrator();

                                if (calInfo.CalibrationData.ContainsKey("Lot"))
                                {
                                    classCal.Lot = calInfo.CalibrationData["Lot"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("ExpirationDate"))
                                {
                                    classCal.ExpirationDate = calInfo.CalibrationData["ExpirationDate"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("CalibrationTime"))
                                {
                                    classCal.CalibrationTime = calInfo.CalibrationData["CalibrationTime"][i];
                                }


                                // Each channel comes as a pair of columns, one ending in
                                // Calibrated and one ending in Gain Final Volts, both read at the
                                // same index i.
                                if (calInfo.CalibrationData.ContainsKey("CL1 Calibrated"))
                                {
                                    classCal.CL1Calibrated = calInfo.CalibrationData["CL1 Calibrated"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("CL1 Gain Final Volts"))
                                {
                                    classCal.CL1GainFinalVolts = calInfo.CalibrationData["CL1 Gain Final Volts"][i];
                                }


                                if (calInfo.CalibrationData.ContainsKey("CL2 Calibrated"))
                                {
                                    classCal.CL2Calibrated = calInfo.CalibrationData["CL2 Calibrated"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("CL2 Gain Final Volts"))
                                {
                                    classCal.CL2GainFinalVolts = calInfo.CalibrationData["CL2 Gain Final Volts"][i];
                                }


                                if (calInfo.CalibrationData.ContainsKey("CL3 Calibrated"))
                                {
                                    classCal.CL3Calibrated = calInfo.CalibrationData["CL3 Calibrated"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("CL3 Gain Final Volts"))
                                {
                                    classCal.CL3GainFinalVolts = calInfo.CalibrationData["CL3 Gain Final Volts"][i];
                                }


                                if (calInfo.CalibrationData.ContainsKey("EDR Gain Calibrated"))
                                {
                                    classCal.EDRCalibrated = calInfo.CalibrationData["EDR Gain Calibrated"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("EDR Gain Final Volts"))
                                {
                                    classCal.EDRGainFinalVolts = calInfo.CalibrationData["EDR Gain Final Volts"][i];
                                }


                                // Column names are matched literally, spaces and the Lx200 prefix
                                // included. A differently spelled header leaves the property unset
                                // without any error.
                                if (calInfo.CalibrationData.ContainsKey("Lx200 RP1 High Gain Calibrated"))
                                {
                                    classCal.Lx200RP1HighCalibrated = calInfo.CalibrationData["Lx200 RP1 High Gain Calibrated"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("Lx200 RP1 High Gain Final Volts"))
                                {
                                    classCal.Lx200RP1HighGainFinalVolts = calInfo.CalibrationData["Lx200 RP1 High Gain Final Volts"][i];
                                }


                                if (calInfo.CalibrationData.ContainsKey("Lx200 RP1 Low Gain Calibrated"))
                                {
                                    classCal.Lx200RP1LowCalibrated = calInfo.CalibrationData["Lx200 RP1 Low Gain Calibrated"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("Lx200 RP1 Low Gain Final Volts"))
                                {
                                    classCal.Lx200RP1LowGainFinalVolts = calInfo.CalibrationData["Lx200 RP1 Low Gain Final Volts"][i];
                                }


                                if (calInfo.CalibrationData.ContainsKey("DDMag Calibrated"))
                                {
                                    classCal.DDMagCalibrated = calInfo.CalibrationData["DDMag Calibrated"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("DDMag Gain Final Volts"))
                                {
                                    classCal.DDMagGainFinalVolts = calInfo.CalibrationData["DDMag Gain Final Volts"][i];
                                }



                                if (calInfo.CalibrationData.ContainsKey("DDMicro Calibrated"))
                                {
                                    classCal.DDMicroCalibrated = calInfo.CalibrationData["DDMicro Calibrated"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("DDMicro Gain Final Volts"))
                                {
                                    classCal.DDMicroGainFinalVolts = calInfo.CalibrationData["DDMicro Gain Final Volts"][i];
                                }


                                if (calInfo.CalibrationData.ContainsKey("Standard RP1 Gain Calibrated"))
                                {
                                    classCal.StandardRP1Calibrated = calInfo.CalibrationData["Standard RP1 Gain Calibrated"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("Standard RP1 Gain Final Volts"))
                                {
                                    classCal.StandardRP1GainFinalVolts = calInfo.CalibrationData["Standard RP1 Gain Final Volts"][i];
                                }

                                // Added to both the combined list and the IntelliFlex-only list.
                                calData.ClassificationCalibrators.Add(classCal);
                                calData.ClassificationCalibrators_IntelliFlex.Add(classCal);
                            }
                        }
                        // LX/200XPONENT
                        else
                        {
                            // This is the fallback for classification tables that have neither
                            // CL3Temp nor "CL1 Calibrated". Its columns are those of the 3D branch
                            // without CL3Temp, CL3Volts and CL3RVal.
                            for (var i = 0; i < calInfo.CalibrationData["Lot"].Count; i++)
                            {
                                var classCal = new LXClassificationCalibrator();

                                if (calInfo.CalibrationData.ContainsKey("Lot"))
                                {
                                    classCal.Lot = calInfo.CalibrationData["Lot"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("ExpirationDate"))
                                {
                                    classCal.ExpirationDate = calInfo.CalibrationData["ExpirationDate"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("CalibrationTime"))
                                {
                                    classCal.CalibrationTime = calInfo.CalibrationData["CalibrationTime"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("DDTemp"))
                                {
                                    classCal.DDTemp = calInfo.CalibrationData["DDTemp"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("CL1Temp"))
                                {
                                    classCal.CL1Temp = calInfo.CalibrationData["CL1Temp"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("CL2Temp"))
                                {
                                    classCal.CL2Temp = calInfo.CalibrationData["CL2Temp"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("DDVolts"))
                                {
                                    classCal.DDVolts = calInfo.CalibrationData["DDVolts"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("CL1Volts"))
                                {
                                    classCal.CL1Volts = calInfo.CalibrationData["CL1Volts"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("CL2Volts"))
                                {
                                    classCal.CL2Volts = calInfo.CalibrationData["CL2Volts"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("DDRVal"))
                                {
                                    classCal.DDRVal = calInfo.CalibrationData["DDRVal"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("CL1RVal"))
                                {
                                    classCal.CL1RVal = calInfo.CalibrationData["CL1RVal"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("CL2RVal"))
                                {
                                    classCal.CL2RVal = calInfo.CalibrationData["CL2RVal"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("Result"))
                                {
                                    classCal.Result = calInfo.CalibrationData["Result"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("MachineSerialNo"))
                                {
                                    classCal.MachineSerialNo = calInfo.CalibrationData["MachineSerialNo"][i];
                                }

                                // Added to both the combined list and the LX-only list.
                                calData.ClassificationCalibrators.Add(classCal);
                                calData.ClassificationCalibrators_LX.Add(classCal);
                            }
                        }

                        // Recomputed after every classification entry from the combined count,
                        // which includes rows from earlier entries. Once any row has been added
                        // the flag stays true.
                        calData.HasClassificationCalibrators = calData.ClassificationCalibrators.Count > 0;
                    }
                    else if (calInfo.CalibrationName == "Calibrator")
                    {
                        // Magpix
                        if (calInfo.CalibrationData.ContainsKey("RP1LongTemp"))
                        {
                            // For the exact name "Calibrator", RP1LongTemp is checked first, then
                            // CL3Temp, then the fallback. A table holding both RP1LongTemp and
                            // CL3Temp is therefore read as the Magpix kind, and rows are counted
                            // by Lot.
                            for (var i = 0; i < calInfo.CalibrationData["Lot"].Count; i++)
                            {
                                // These rows have Temp, Current and Factor columns for each
                                // channel in place of Volts and RVal.
                                var cal = new MagpixCalibrator();

                                if (calInfo.CalibrationData.ContainsKey("Lot"))
                                {
                                    cal.Lot = calInfo.CalibrationData["Lot"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("ExpirationDate"))
                                {
                                    cal.ExpirationDate = calInfo.CalibrationData["ExpirationDate"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("CalibrationTime"))
                                {
                                    cal.CalibrationTime = calInfo.CalibrationData["CalibrationTime"][i];
                                }


                                if (calInfo.CalibrationData.ContainsKey("CL1Temp"))
                                {
                                    cal.CL1Temp = calInfo.CalibrationData["CL1Temp"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("CL2Temp"))
                                {
                                    cal.CL2Temp = calInfo.CalibrationData["CL2Temp"][i];
                                }

                                // RP1 comes as separate Long and Short columns, and each has its
                                // own temperature, current and factor.
                                if (calInfo.CalibrationData.ContainsKey("RP1LongTemp"))
                                {
                                    cal.RP1LongTemp = calInfo.CalibrationData["RP1LongTemp"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("RP1ShortTemp"))
                                {
                                    cal.RP1ShortTemp = calInfo.CalibrationData["RP1ShortTemp"][i];
                                }


                                if (calInfo.CalibrationData.ContainsKey("CL1Current"))
                                {
                                    cal.CL1Current = calInfo.CalibrationData["CL1Current"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("CL2Current"))
                                {
                                    cal.CL2Current = calInfo.CalibrationData["CL2Current"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("RP1LongCurrent"))
                                {
                                    cal.RP1LongCurrent = calInfo.CalibrationData["RP1LongCurrent"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("RP1ShortCurrent"))
                                {
                                    cal.RP1ShortCurrent = calInfo.CalibrationData["RP1ShortCurrent"][i];
                                }


                                if (calInfo.CalibrationData.ContainsKey("CL1Factor"))
                                {
                                    cal.CL1Factor = calInfo.CalibrationData["CL1Factor"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("CL2Factor"))
                                {
                                    cal.CL2Factor = calInfo.CalibrationData["CL2Factor"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("RP1LongFactor"))
                                {
                                    cal.RP1LongFactor = calInfo.CalibrationData["RP1LongFactor"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("RP1ShortFactor"))
                                {
                                    cal.RP1ShortFactor = calInfo.CalibrationData["RP1ShortFactor"][i];
                                }


                                if (calInfo.CalibrationData.ContainsKey("Result"))
                                {
                                    cal.Result = calInfo.CalibrationData["Result"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("MachineSerialNo"))
                                {
                                    cal.MachineSerialNo = calInfo.CalibrationData["MachineSerialNo"][i];
                                }

                                // Added to both the combined Calibrators list and the Magpix-only
                                // list.
                                calData.Calibrators.Add(cal);
                                calData.Calibrators_Magpix.Add(cal);
                            }
                        }
                        // 3D
                        else if (calInfo.CalibrationData.ContainsKey("CL3Temp"))
                        {
                            // This is the same column set as the 3D classification rows, reached
                            // when RP1LongTemp is absent and CL3Temp is present.
                            for (var i = 0; i < calInfo.CalibrationData["Lot"].Count; i++)
                            {
                                var cal = new ThreeDCalibrator();

                                if (calInfo.CalibrationData.ContainsKey("Lot"))
                                {
                                    cal.Lot = calInfo.CalibrationData["Lot"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("ExpirationDate"))
                                {
                                    cal.ExpirationDate = calInfo.CalibrationData["ExpirationDate"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("CalibrationTime"))
                                {
                                    cal.CalibrationTime = calInfo.CalibrationData["CalibrationTime"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("DDTemp"))
                                {
                                    cal.DDTemp = calInfo.CalibrationData["DDTemp"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("CL1Temp"))
                                {
                                    cal.CL1Temp = calInfo.CalibrationData["CL1Temp"][i];
                                }


                                if (calInfo.CalibrationData.ContainsKey("CL2Temp"))
                                {
                                    cal.CL2Temp = calInfo.CalibrationData["CL2Temp"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("CL3Temp"))
                                {
                                    cal.CL3Temp = calInfo.CalibrationData["CL3Temp"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("DDVolts"))
                                {
                                    cal.DDVolts = calInfo.CalibrationData["DDVolts"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("CL1Volts"))
                                {
                                    cal.CL1Volts = calInfo.CalibrationData["CL1Volts"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("CL2Volts"))
                                {
                                    cal.CL2Volts = calInfo.CalibrationData["CL2Volts"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("CL3Volts"))
                                {
                                    cal.CL3Volts = calInfo.CalibrationData["CL3Volts"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("DDRVal"))
                                {
                                    cal.DDRVal = calInfo.CalibrationData["DDRVal"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("CL1RVal"))
                                {
                                    cal.CL1RVal = calInfo.CalibrationData["CL1RVal"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("CL2RVal"))
                                {
                                    cal.CL2RVal = calInfo.CalibrationData["CL2RVal"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("CL3RVal"))
                                {
                                    cal.CL3RVal = calInfo.CalibrationData["CL3RVal"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("Result"))
                                {
                                    cal.Result = calInfo.CalibrationData["Result"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("MachineSerialNo"))
                                {
                                    cal.MachineSerialNo = calInfo.CalibrationData["MachineSerialNo"][i];
                                }

                                // Added to both the combined list and the 3D-only calibrator list.
                                calData.Calibrators.Add(cal);
                                calData.Calibrators_ThreeD.Add(cal);
                            }
                        }
                        // LX/200XPONENT
                        else
                        {
                            // This is the fallback for "Calibrator" tables that have neither
                            // RP1LongTemp nor CL3Temp, and it reads the two-channel column set.
                            for (var i = 0; i < calInfo.CalibrationData["Lot"].Count; i++)
                            {
                                var cal = new LXCalibrator();

                                if (calInfo.CalibrationData.ContainsKey("Lot"))
                                {
                                    cal.Lot = calInfo.CalibrationData["Lot"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("ExpirationDate"))
                                {
                                    cal.ExpirationDate = calInfo.CalibrationData["ExpirationDate"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("CalibrationTime"))
                                {
                                    cal.CalibrationTime = calInfo.CalibrationData["CalibrationTime"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("DDTemp"))
                                {
                                    cal.DDTemp = calInfo.CalibrationData["DDTemp"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("CL1Temp"))
                                {
                                    cal.CL1Temp = calInfo.CalibrationData["CL1Temp"][i];
                                }


                                if (calInfo.CalibrationData.ContainsKey("CL2Temp"))
                                {
                                    cal.CL2Temp = calInfo.CalibrationData["CL2Temp"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("DDVolts"))
                                {
                                    cal.DDVolts = calInfo.CalibrationData["DDVolts"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("CL1Volts"))
                                {
                                    cal.CL1Volts = calInfo.CalibrationData["CL1Volts"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("CL2Volts"))
                                {
                                    cal.CL2Volts = calInfo.CalibrationData["CL2Volts"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("DDRVal"))
                                {
                                    cal.DDRVal = calInfo.CalibrationData["DDRVal"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("CL1RVal"))
                                {
                                    cal.CL1RVal = calInfo.CalibrationData["CL1RVal"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("CL2RVal"))
                                {
                                    cal.CL2RVal = calInfo.CalibrationData["CL2RVal"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("Result"))
                                {
                                    cal.Result = calInfo.CalibrationData["Result"][i];
                                }

                                if (calInfo.CalibrationData.ContainsKey("MachineSerialNo"))
                                {
                                    cal.MachineSerialNo = calInfo.CalibrationData["MachineSerialNo"][i];
                                }

                                // Added to both the combined list and the LX-only calibrator list.
                                calData.Calibrators.Add(cal);
                                calData.Calibrators_LX.Add(cal);
                            }
                        }

                        // Recomputed from the accumulated list after each "Calibrator" entry, in
                        // the same way as the classification flag.
                        calData.HasCalibrators = calData.Calibrators.Count > 0;
                    }
                    else if (calInfo.CalibrationName == "Reporter Calibrator")
                    {

                        // Reporter tables are not sorted by instrument kind. They use one row type
                        // and one list, and rows are counted by Lot.
                        for (var i = 0; i < calInfo.CalibrationData["Lot"].Count; i++)
                        {
                            var cal = new ReporterCalibrator();

                            if (calInfo.CalibrationData.ContainsKey("Lot"))
                            {
                                cal.Lot = calInfo.CalibrationData["Lot"][i];
                            }

                            if (calInfo.CalibrationData.ContainsKey("ExpirationDate"))
                            {
                                cal.ExpirationDate = calInfo.CalibrationData["ExpirationDate"][i];
                            }

                            if (calInfo.CalibrationData.ContainsKey("CalibrationTime"))
                            {
                                cal.CalibrationTime = calInfo.CalibrationData["CalibrationTime"][i];
                            }


                            // Keys with parentheses, such as RP1(1)Volts, fill the properties with
                            // underscores; the two RP1 sets are read as separate Volts/Val pairs.
                            if (calInfo.CalibrationData.ContainsKey("RP1(1)Volts"))
                            {
                                cal.RP1_1_Volts = calInfo.CalibrationData["RP1(1)Volts"][i];
                            }

                            if (calInfo.CalibrationData.ContainsKey("RP1(1)Val"))
                            {
                                cal.RP1_1_Val = calInfo.CalibrationData["RP1(1)Val"][i];
                            }


                            if (calInfo.CalibrationData.ContainsKey("RP1(2)Volts"))
                            {
                                cal.RP1_2_Volts = calInfo.CalibrationData["RP1(2)Volts"][i];
                            }

                            if (calInfo.CalibrationData.ContainsKey("RP1(2)Val"))
                            {
                                cal.RP1_2_Val = calInfo.CalibrationData["RP1(2)Val"][i];
                            }


                            if (calInfo.CalibrationData.ContainsKey("Result"))
                            {
                                cal.Result = calInfo.CalibrationData["Result"][i];
                            }

                            if (calInfo.CalibrationData.ContainsKey("MachineSerialNo"))
                            {
                                cal.MachineSerialNo = calInfo.CalibrationData["MachineSerialNo"][i];
                            }

                            // Unlike the other two kinds, reporter rows go into a single list
                            // only.
                            calData.ReporterCalibrators.Add(cal);
                        }

                        // Reflects all reporter rows collected so far, including those from
                        // earlier reporter entries.
                        calData.HasReporterCalibrators = calData.ReporterCalibrators.Count > 0;
                    }
                }
            }

            /***** data for list of assays and lots *****/
            assayLotData.Kits.Clear();
            // The kit and lot lists and their flags are reset before filling, in the same way as
            // the calibration lists.
            assayLotData.Lots.Clear();
            assayLotData.HasKits = false;
            assayLotData.HasLots = false;

            // A missing or empty AssayLotInfo leaves both lists empty and both flags false.
            if (run.RunMetaData?.AssayLotInfo != null && run.RunMetaData.AssayLotInfo.Count > 0)
            {
                // Each item is a column-keyed table like the calibration data. An item with a
                // KitName column is read as kits, otherwise one with a Reagent column is read as
                // lots, and an item with neither is skipped. A table holding both columns is read
                // only as kits.
                foreach(var item in run.RunMetaData.AssayLotInfo)
                {
                    // KIT Info
                    if (item.ContainsKey("KitName"))
                    {
                        // The row count comes from the KitName column. LotNumber, ExpirationDate
                        // and Manufacturer are read at index i when present and need at least that
                        // many entries.
                        for (var i = 0; i < item["KitName"].Count; i++)
                        {
                            var kitInfo = new KitInfo();

                            if (item.ContainsKey("KitName"))
                            {
                                kitInfo.KitName = item["KitName"][i];
                            }

                            if (item.ContainsKey("LotNumber"))
                            {
                                kitInfo.LotNumber = item["LotNumber"][i];
                            }

                            if (item.ContainsKey("ExpirationDate"))
                            {
                                kitInfo.ExpirationDate = item["ExpirationDate"][i];
                            }

                            if (item.ContainsKey("Manufacturer"))
                            {
                                kitInfo.Manufacturer = item["Manufacturer"][i];
                            }

                            // Items accumulate, so kits from several tables end up in one list in
                            // the order of the tables.
                            assayLotData.Kits.Add(kitInfo);
                        }

                        // Raised once any kit row exists, counting rows from earlier kit tables as
                        // well.
                        assayLotData.HasKits = assayLotData.Kits.Count > 0;
                    }
                    // Lot Info
                    else if (item.ContainsKey("Reagent"))
                    {
                        // Lot rows are counted by the Reagent column and carry a LotName column
                        // that kit rows do not have.
                        for (var i = 0; i < item["Reagent"].Count; i++)
                        {
                            var lotInfo = new LotInfo();

                            if (item.ContainsKey("Reagent"))
                            {
                                lotInfo.Reagent = item["Reagent"][i];
                            }

                            if (item.ContainsKey("LotName"))
                            {
                                lotInfo.LotName = item["LotName"][i];
                            }

                            if (item.ContainsKey("LotNumber"))
                            {
                                lotInfo.LotNumber = item["LotNumber"][i];
                            }

                            if (item.ContainsKey("ExpirationDate"))
                            {
                                lotInfo.ExpirationDate = item["ExpirationDate"][i];
                            }

                            if (item.ContainsKey("Manufacturer"))
                            {
                                lotInfo.Manufacturer = item["Manufacturer"][i];
                            }

                            assayLotData.Lots.Add(lotInfo);
                        }

                        // Raised once any lot row exists across all lot tables.
                        assayLotData.HasLots = assayLotData.Lots.Count > 0;
                    }
                }
            }

            // Warnings are flattened into one row per error, each tagged with its plate id and
            // well name.
            warningsErrorsData.WarningsAndErrors.Clear();
            warningsErrorsData.HasWarningsAndErrors = false;

            // Without plates the flag below is never assigned and keeps the false value set above.
            if (run.Plates != null)
            {
                foreach (var plate in run.Plates)
                {
                    // Null Locations or Errors collections are skipped, so partly filled plate
                    // data still yields rows for the rest.
                    if (plate.Locations != null)
                    {
                        foreach (var loc in plate.Locations)
                        {
                            if (loc.Errors != null)
                            {
                                foreach (var err in loc.Errors)
                                {
                                    // A new row is made for each error and nothing is merged. A
                                    // well with three errors yields three rows that share the same
                                    // Plate and Well.
                                    var tmpModel = new WarningOrError();
                                    // Plate and Well come from the enclosing plate and location;
                                    // only Status and Message are read from the error itself.
                                    tmpModel.Plate = plate.PlateId;
                                    tmpModel.Well = loc.Name;
                                    tmpModel.Status = err.Status;
                                    tmpModel.Message = err.Message;

                                    // Rows follow plate order, then location order, then error
                                    // order.
                                    warningsErrorsData.WarningsAndErrors.Add(tmpModel);
                                }
                            }
                        }
                    }
                }

                // Set once, after every plate has been walked, from the total row count.
                warningsErrorsData.HasWarningsAndErrors = warningsErrorsData.WarningsAndErrors.Count > 0;
            }

            // Stays false when Plates is null.
            var hasMultiplePlates = false;
            if (run.Plates != null)
            {
                // One plate gives false and two or more give true; an empty collection also gives
                // false.
                hasMultiplePlates = run.Plates.Count > 1 ? true : false;
            }

            // The section objects built above go into the result as they are. NotesData is
            // included, but nothing in this method assigns its Notes.
            var infoData = new InfoDataModel
            {
                SystemData = sysData,
                BatchSampleData = batchData,
                CalibrationData = calData,
                AssayLotData = assayLotData,
                NotesData = notesData,
                WarningsAndErrorsData = warningsErrorsData,
                RunHasMultiplePlates = hasMultiplePlates
            };

            return infoData;
        }
    }
}
