using System;
using GlmSharp;
using OBNELIN.Marker;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Job;
using OBNELIN.Marker.JobElement;
using OBNELIN.Marker.Profile.Model;
using OBNELIN.MarkerPlugin.JobElements;

namespace UsingPens
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("\n\nUsing pens sample\n-----------------\n\n");

            using (MarkerAPI api = new MarkerAPI())
            {
                IJobManager jobManager = api.JobManager;
                // 1) Create a default job setting it to a label
                JobDefinition defaultJobDefinition = jobManager.CreateNewJob("Using pens 2");

                // Create 4 predefined vector graphic elements
                MarkableRectangle markableRectangle = new MarkableRectangle();
                // Sizes and positions use the same units throughout; the rectangle is 50000 by
                // 30000 and the shapes are spaced 50000 apart so they do not overlap.
                markableRectangle.Size = new dvec2(50000, 30000);
                markableRectangle.MoveTo(new dvec3(-50000, 0, 0));

                MarkableCircle markableCircle = new MarkableCircle();
                markableCircle.MoveTo(new dvec3(0, 0, 0));

                MarkablePolygon markablePolygon = new MarkablePolygon();
                markablePolygon.MoveTo(new dvec3(50000, 0, 0));

                MarkableSpiral markableSpiral = new MarkableSpiral();
                markableSpiral.MoveTo(new dvec3(0, 50000, 0));

                // Create a default pen (usually named Default) and a new fourth pen. Assign modify its parameters.
                PenSet penSet = defaultJobDefinition.PenSet;
                // By default, the pen 1 would take all its parameters from the read-only pen 0 (Default) and set its values.
                // You may create new pens that inherits all the parameters from the Default or you may specify a set of parameters that overrides a certain parameter
                MarkerPen penD = new MarkerPen();
                // we override the MarkSpeed parameter and set it to 0.1
                penD.MarkSpeed = 0.1;
                penD.Name = "My pen";

                // We may add the pen we just created by attaching to a certain number (instead of the default one that would be the last existing pen number + 1)
                var penNumber = penSet.PenMap.Count + 1;
                // penNumber is one past the pen count at this point; with pens 0 to 7 present it
                // would be 9. The polygon below reuses this same number, so it must be computed
                // before any pen is removed.
                penSet.AddPen(penNumber, penD);
                // We may also just modify pens that are existent
                penSet.PenMap[2].MarkSpeed = 0.2;
                // PenMap is indexed by pen number, not by position, so pens 2 and 3 must already
                // exist in the job's pen set.
                penSet.PenMap[3].LaserPower = 0.9;
                // We shall also set a default pen to be used when no pen is specified otherwise. It might be any other existent different than the Default (0).
                penSet.DefaultPenNumber = 3;
                //Another possibility with pens is to remove
                //any existent and not being used pen
                penSet.RemovePen(4);
                // Pens 4 to 7 are removed only from the job's pen set; the circle's pen 4 is set
                // on its own marker profile, which this removal does not touch.
                penSet.RemovePen(5);
                penSet.RemovePen(6);
                penSet.RemovePen(7);

                // Pens are identified by number and we may set them for markable vector graphics at the JobElement or at the MarkerProfile level.
                // All job elements has an assigned MarkerProfile. By setting a Pen to a Job Element, it will override the Pen set for that MarkerProfile.
                markableRectangle.PenNumber = 2; // The rectangle uses pen 2.
                // We may instantiate a new MarkerPen, or just modify an existing pen. In this particular case we use the circle's marker profile
                // and modify its pen 4 parameters.
                markableCircle.PenNumber = 4;
                ((GenericMarkerProfile)markableCircle.MarkerProfile).PenSet[4].MarkSpeed = 0.3;

                // Finally we create a pen using the PenMap.AddPen method and assign it to the polygon.
                markablePolygon.PenNumber = penNumber;

                // If pens are not set to a job element, the default pen for the marker profile will be used. That is pen 0 for defalut profiles, or the defaultPenNumber
                markableSpiral.PenNumber = penSet.DefaultPenNumber;

                // note that only MarkableVectorGraphic may be assigned to a pen

                // Add all the job elements to the default job definition
                defaultJobDefinition.AddJobElement(markableRectangle);
                // Elements are added only after their pen numbers are set.
                defaultJobDefinition.AddJobElement(markableCircle);
                defaultJobDefinition.AddJobElement(markablePolygon);
                defaultJobDefinition.AddJobElement(markableSpiral);

                // 2) Save the job 
                string tempFolder = System.Environment.ExpandEnvironmentVariables("%temp%");
                // The job is saved here, before the later MergeFrom on penSet, so this file holds
                // the pen set without pens 10 and 12; the job is saved again afterwards as
                // UsingPens4.rg.
                jobManager.SaveJob(defaultJobDefinition, tempFolder + "\\UsingPens2.rg");

                // 3) Create a job with its pen set definition instantiated in advance
                JobDefinition jobWithPensJobDefinition = jobManager.CreateNewJob("Using pens 3");

                // Create 4 predefined vector graphic elements
                markableRectangle = new MarkableRectangle();
                // New element instances are created for the second job; the variables are
                // reassigned, so the first job keeps its own elements.
                markableRectangle.Size = new dvec2(50000, 30000);
                markableRectangle.MoveTo(new dvec3(-50000, 0, 0));

                markableCircle = new MarkableCircle();
                markableCircle.MoveTo(new dvec3(0, 0, 0));

                markablePolygon = new MarkablePolygon();
                markablePolygon.MoveTo(new dvec3(50000, 0, 0));

                markableSpiral = new MarkableSpiral();
                markableSpiral.MoveTo(new dvec3(0, 50000, 0));

                // 3.1) Pens are also used to set the jump speed, the mark speed and laser power.
                PenSet newPenSet = new PenSet();
                // MarkSpeed and LaserPower are given as fractions, 0.4 and 0.8 here, like the 0.1
                // to 0.9 values used for the first pen set.
                MarkerPen pen10 = new MarkerPen() { Name = "strong pen", LaserPower = 0.8, MarkSpeed = 0.4 };
                MarkerPen pen12 = new MarkerPen() { Name = "weak pen", LaserPower = 0.2 };
                // Pen numbers need not be contiguous; 10 and 12 leave gaps.
                newPenSet.AddPen(10, pen10);
                newPenSet.AddPen(12, pen12);

                // Assign the default pen to the job definition pen set.
                jobWithPensJobDefinition.PenSet.CopyFrom(newPenSet, true);

                // For exporting job we will assign pen 10 to the rectangle, pen 12 to the circle, and pen 14 to the polygon, but a marker using that job may not use them
                // With possibly different pen numbring criterion.
                // If we just pen 3 or 13, the spiral will use the default pen set in jobWithPensJobDefinition of that same job.
                markableRectangle.PenNumber = 10;
                markableCircle.PenNumber = 12;
                // Pen 14 is never added to newPenSet, so the polygon refers to a pen number that
                // the job's pen set does not define.
                markablePolygon.PenNumber = 14;

                // 3.2) Note that the defaultPenNumber was not set, so the graphic spiral object that holds the default marker profile within the pen number 0, will use at marking
                //      by the time of marking the pen 10 of its profile that inherits after the defaut marker profile configuration.
                // Add all the job elements to the new job definition
                jobWithPensJobDefinition.AddJobElement(markableRectangle);
                jobWithPensJobDefinition.AddJobElement(markableCircle);
                jobWithPensJobDefinition.AddJobElement(markablePolygon);
                jobWithPensJobDefinition.AddJobElement(markableSpiral);

                // 3.3) Save the job using the same call to the JobManager
                jobManager.SaveJob(jobWithPensJobDefinition, tempFolder + "\\UsingPens3.rg");

                // 4) We may copy a pen set, or merge it from a different source
                penSet.MergeFrom(newPenSet);
                // The same defaultJobDefinition is reused, so only the label and the merged pens
                // differ from UsingPens2.rg.
                defaultJobDefinition.Label = "Using pens 4";
                jobManager.SaveJob(defaultJobDefinition, tempFolder + "\\UsingPens4.rg");

                // Creates a pen, copies parameters into it and lets another pen inherit from it
                MarkerPen originalPen = new MarkerPen() { LaserPower = 0.7 , Name = "copied pen", MarkSpeed = 0.5, JumpSpeed = 0.1};
                // CopyFrom runs after the initializer, so values taken from pen10 may replace the
                // laser power, name and speeds set just above.
                originalPen.CopyFrom(pen10);
                MarkerPen inheritor = new MarkerPen() { Name = "inheritor pen", LaserPower = 0.6 };
                // The inheritor's own LaserPower of 0.6 is set before inheriting; the values it
                // receives come from originalPen as it stands after the copy from pen10.
                inheritor.InheritValuesFrom(originalPen);

                // Pens 16 and 17 are added after UsingPens3.rg was saved, so they appear only in
                // UsingPens5.rg.
                jobWithPensJobDefinition.PenSet.AddPen(16, originalPen);
                jobWithPensJobDefinition.PenSet.AddPen(17, inheritor);

                // The label is changed before saving so that this file is told apart from
                // UsingPens3.rg.
                jobWithPensJobDefinition.Label = "Using pens 5";
                jobManager.SaveJob(jobWithPensJobDefinition, tempFolder + "\\UsingPens5.rg");
            }
        }
    }
}
