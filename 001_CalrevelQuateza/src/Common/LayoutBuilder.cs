/*
 * Produces the fixed sets of screen layouts offered for one or two outputs, and turns a layout
 * slot into a key frame sized for a given input. BuildLayouts picks the single or dual table by
 * OutputCount and the dual table's mirror side by PrimaryDisplay. Then, when the whiteboard is on
 * outside a remote meeting, it keeps only the layouts with SupportsWhiteBoard set. Each table
 * numbers its layouts from 0 in list order and builds new objects on every call, so callers may
 * change or filter them. BuildKeyFrame is separate from the tables and narrows a slot's width when
 * the input's aspect ratio would make the frame taller than the slot allows.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;

using Fix.Jalvera.Quateza;
using Calrevel.Quateza.Inputs.Video;
using FENVAVEL.Inputs;
using ValreTro.Common;

namespace Calrevel.Quateza.Common
{
    public class LayoutBuilder
    {
        /// <summary>
        /// Returns null when either argument is null. Otherwise it returns a key frame at full
        /// opacity whose Width is whatever the KeyFrame constructor takes from layoutKf, unless the
        /// input's aspect ratio forces it narrower, as traced below.
        /// </summary>
        public static KeyFrame BuildKeyFrame(Size totalCompositedImageSize, IInput input, LayoutKeyFrame layoutKf)
        {
            if (input == null || layoutKf == null)
                return null;
  
            KeyFrame kf = new KeyFrame(layoutKf);
            // Any transparency carried over from layoutKf is replaced here with 255.
            kf.Transparency = 255.0f;

            // Width over height of the input. The next statement turns the slot's Width fraction
            // into pixels of the composite width and computes the height that width would need at
            // this ratio, both rounded to whole pixels.
            float aspectRatio = input.AspectRatio();

            // key frame width and height according to screen resolution are extracted               
            Size scaledKfCompositedSize = new Size((int)Math.Round(totalCompositedImageSize.Width * layoutKf.Width),
                (int)Math.Round((totalCompositedImageSize.Width * layoutKf.Width) / aspectRatio));
            // This is the pixel height the slot actually allows. Example: composite 1920x1080,
            // slot Width 0.5 and Height 0.5, input 4:3. The pixel width is 960, the needed height
            // 720 and the allowed height 540. Since 720 > 540, Width becomes 540 * 1.333 / 1920 =
            // 0.375, a frame 720 pixels wide and exactly 540 high. A 16:9 input needs 960 / 1.778
            // = 540, which is not greater, so it keeps Width 0.5.
            int scaledKfCompositedHeight = (int)Math.Round((double)(layoutKf.Height * totalCompositedImageSize.Height));


            /* Kf width is reduced if the output height is greater than key-frame's */
            if (scaledKfCompositedSize.Height > scaledKfCompositedHeight)
                kf.Width = (double)(scaledKfCompositedHeight * aspectRatio / totalCompositedImageSize.Width);
    
         
            // Only Width is ever adjusted, and only downward. A wide input in a tall slot keeps
            // the full slot width and ends up shorter than the slot.
            return kf;
        }

        /// <summary>
        /// Returns null for null options. OutputCount 1 and 2 get their tables. Any other count,
        /// including 0 or 3, gets a single "Clear Screens" layout with RequiredOutputs 0 and no key
        /// frames, and that list is not whiteboard-filtered.
        /// </summary>
        public static List<Layout> BuildLayouts(LayoutBuilderCreationOptions options, PrimaryDisplay primaryDisplay)
        {
            if (options == null)
                return null;

            if (options.OutputCount == 1)
            {
                List<Layout> singleOutputLayouts = BuildSingleOutputLayouts();
                // In the single-output table only "Single Layer" (ID 1) has SupportsWhiteBoard
                // set, so this filter leaves a one-item list.
                if (options.IsWhiteboardEnabled && !options.IsInRemoteMeeting)
                {
                    ConfigureOutputLayoutsForWhiteboardEnabledMode(ref singleOutputLayouts);    
                }

                return singleOutputLayouts;
            }

            if (options.OutputCount == 2)
            {
                List<Layout> dualOutputLayouts = BuildDualOutputLayouts(primaryDisplay);
                // In the dual tables every layout except "Clear Screens" and "Four Layers even
                // spacing" supports the whiteboard. Six layouts remain, keeping IDs 1, 2, 3, 5, 6
                // and 7 with the gap at 4 left in.
                if (options.IsWhiteboardEnabled && !options.IsInRemoteMeeting)
                {
                    ConfigureOutputLayoutsForWhiteboardEnabledMode(ref dualOutputLayouts);
                }

                return dualOutputLayouts;
            }

            return new List<Layout>(){new Layout(0, "Clear Screens", false, 0)};
        }

        /// <summary>
        /// One frame covering the whole area, with RequiredOutputs 1 and whiteboard support. It
        /// also serves as ID 1 of the single-output table.
        /// </summary>
        public static Layout BuildSingleOutputFullScreenLayout(int id)
        {
            return new Layout(id, "Single Layer", true, 1,
                new LayoutKeyFrame(){Width = 1.0f, Height = 1.0f});
        }

        /// <summary>
        /// PrimaryDisplay.Right gives the AB order and every other value gives the BA order. Both
        /// hold the same two half-width frames and differ only in which one comes first.
        /// </summary>
        public static Layout BuildDualOutputFullScreenLayout(int id, PrimaryDisplay primaryDisplay)
        {
            switch (primaryDisplay)
            {
                case PrimaryDisplay.Right: return BuildDualOutputFullScreenLayoutAB(id);
                default: return BuildDualOutputFullScreenLayoutBA(id);
            }
        }

        /// <summary>
        /// The first frame takes the positive HPosition half and the second the negative half.
        /// </summary>
        public static Layout BuildDualOutputFullScreenLayoutBA(int id)
        {
            return new Layout(id, "Dual Layers", true, 2,
                new LayoutKeyFrame(){Width = 0.5f, Height = 1.0f, HPosition = 0.5f},
                new LayoutKeyFrame(){Width = 0.5f, Height = 1.0f, HPosition = -0.5f});
        }

        /// <summary>
        /// The same pair as BA with the order swapped: the frame at -0.5 comes first.
        /// </summary>
        public static Layout BuildDualOutputFullScreenLayoutAB(int id)
        {
            return new Layout(id, "Dual Layers", true, 2,
                new LayoutKeyFrame() { Width = 0.5f, Height = 1.0f, HPosition = -0.5f },
                new LayoutKeyFrame() { Width = 0.5f, Height = 1.0f, HPosition = 0.5f });
        }

        /// <summary>
        /// Six layouts with IDs 0 to 5, each with RequiredOutputs 1 and only ID 1
        /// whiteboard-capable. Width and Height are fractions of the whole area. The HPosition and
        /// VPosition values here tile it as if they were frame centres on a -1 to 1 scale, so a
        /// 0.5-wide frame at -0.5 fills the left half and one at 0.5 the right half. Negative
        /// VPosition is used for the upper row, matching the names.
        /// </summary>
        private static List<Layout> BuildSingleOutputLayouts()
        {
            List<Layout> layouts = new List<Layout>();

            // Post-increment hands out 0, 1, 2 and so on in the order layouts are added, so each
            // ID equals the layout's index in this list.
            int id = 0;
            // It has no key frames, so its MinimumRequiredLayers is 0.
            layouts.Add(new Layout(id++, "Clear Screens", false, 1));
            layouts.Add(BuildSingleOutputFullScreenLayout(id++));

            // The same two half-width frames as the dual full-screen layouts, but with
            // RequiredOutputs 1 and no whiteboard support.
            layouts.Add(new Layout(id++, "Dual Layers", false, 1,
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.5f, Height = 1.0f, HPosition = -0.5f
                                                   },
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.5f, Height = 1.0f, HPosition = 0.5f
                                                   }));

            // The top row holds two half-width frames. The bottom frame is centred at HPosition 0,
            // leaving a quarter of the width empty on each side.
            layouts.Add(new Layout(id++, "Three layers, two above and one below", false, 1,
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.5f, Height = 0.5f, HPosition = -0.5f, VPosition = -0.50f
                                                   },
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.5f, Height = 0.5f, HPosition = 0.5f, VPosition = -0.50f
                                                   },
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.5f, Height = 0.5f, HPosition = 0.0f, VPosition = 0.50f
                                                   }));

            // A two-by-two grid of half-width, half-height frames, listed top row first, each row
            // left to right.
            layouts.Add(new Layout(id++, "Four Layer Quad", false, 1,
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.5f, Height = 0.5f, HPosition = -0.5f, VPosition = -0.50f
                                                   },
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.5f, Height = 0.5f, HPosition = 0.5f, VPosition = -0.50f
                                                   },
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.5f, Height = 0.5f, HPosition = -0.5f, VPosition = 0.50f
                                                   },
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.5f, Height = 0.5f, HPosition = 0.5f, VPosition = 0.50f
                                                   }));

            // The top row uses thirds: 0.3333 wide at -0.6666, 0 and 0.6666, which are centres 2/3
            // apart on the -1 to 1 scale. The bottom row is two halves. -0.0f compares equal to
            // 0.0f.
            layouts.Add(new Layout(id++, "Five layers, three top and two bottom", false, 1,
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.3333f, Height = 0.5f, HPosition = -0.6666f, VPosition = -0.5f
                                                   },
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.3333f, Height = 0.5f, HPosition = -0.0f, VPosition = -0.5f
                                                   },
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.3333f, Height = 0.5f, HPosition = 0.6666f, VPosition = -0.5f
                                                   },
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.5f, Height = 0.5f, HPosition = -0.5f, VPosition = 0.50f
                                                   },
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.5f, Height = 0.5f, HPosition = 0.5f, VPosition = 0.50f
                                                   }));

            return layouts;
        }

        /// <summary>
        /// PrimaryDisplay.Right selects AB, where the large first frame sits on the negative
        /// HPosition half. Any other value selects BA, whose table mirrors every HPosition.
        /// </summary>
        private static List<Layout> BuildDualOutputLayouts(PrimaryDisplay primaryDisplay)
        {
            switch (primaryDisplay)
            {
                case PrimaryDisplay.Right: return BuildDualOutputLayoutsAB();
                default: return BuildDualOutputLayoutsBA();
            }
        }

        /// <summary>
        /// Eight layouts with IDs 0 to 7, each with RequiredOutputs 2. Except in "Four Layers even
        /// spacing", the first frame of each layout with frames is the half-width, full-height
        /// frame at HPosition -0.5, and the remaining frames share the other half.
        /// </summary>
        private static List<Layout> BuildDualOutputLayoutsAB()
        {
            List<Layout> layouts = new List<Layout>();

            int id = 0;
            // IDs restart at 0 in each table, so the same ID means different layouts in the single
            // and dual tables.
            layouts.Add(new Layout(id++, "Clear Screens", false, 2));

            layouts.Add(new Layout(id++, "Single Layer Left Aligned", true, 2,
                                    new LayoutKeyFrame()
                                                    {                                                        
                                                        Width = 0.5f, Height = 1.0f, HPosition = -0.5f
                                                    }
                                                
                                    ));

            // Takes ID 2 with frame order AB: -0.5 first, then 0.5.
            layouts.Add(BuildDualOutputFullScreenLayoutAB(id++));

            // The half not used by the first frame is split into two quarter-width columns centred
            // at 0.25 and 0.75.
            layouts.Add(new Layout(id++, "Three Layers", true, 2,
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.5f, Height = 1.0f, HPosition = -0.5f
                                                   },
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.25f, Height = 1.0f, HPosition = 0.25f
                                                   },
                                   new LayoutKeyFrame()
                                   {
                                       Width = 0.25f, Height = 1.0f, HPosition = 0.75f
                                   }));

            // Not whiteboard-capable, so the whiteboard filter drops it. Four quarter-width
            // columns centred at -0.75, -0.25, 0.25 and 0.75 cover the width edge to edge, listed
            // left to right.
            layouts.Add(new Layout(id++, "Four Layers even spacing", false, 2,
                                   new LayoutKeyFrame() { Width = 0.25f, Height = 1.0f, HPosition = -0.75f },
                                   new LayoutKeyFrame() { Width = 0.25f, Height = 1.0f, HPosition = -0.25f },
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.25f, Height = 1.0f, HPosition = 0.25f
                                                   },
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.25f, Height = 1.0f, HPosition = 0.75f
                                                   }));

            // Quarter-width frames sit in the upper row at 0.25 and 0.75. The lower frame is
            // centred at 0.5, the middle of the positive half.
            layouts.Add(new Layout(id++, "Four Layers with one focus layer", true, 2,
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.5f, Height = 1.0f, HPosition = -0.5f
                                                   },
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.25f, Height = 0.5f, HPosition = 0.25f, VPosition = -0.50f
                                                   },
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.25f, Height = 0.5f, HPosition = 0.75f, VPosition = -0.50f
                                                   },
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.25f, Height = 0.5f, HPosition = 0.5f, VPosition = 0.50f
                                                   }));


            // The positive half is split into a two-by-two grid of quarter-width, half-height
            // frames.
            layouts.Add(new Layout(id++, "Five layers with one focus layer", true, 2,
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.5f, Height = 1.0f, HPosition = -0.5f
                                                   },
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.25f, Height = 0.5f, HPosition = 0.25f, VPosition = -0.50f
                                                   },
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.25f, Height = 0.5f, HPosition = 0.75f, VPosition = -0.50f
                                                   },
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.25f, Height = 0.5f, HPosition = 0.25f, VPosition = 0.50f
                                                   },
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.25f, Height = 0.5f, HPosition = 0.75f, VPosition = 0.50f
                                                   }));

            // The lower row of the positive half is split in three. The widths 0.17, 0.17 and 0.16
            // sum to 0.5, and the centres follow on the -1 to 1 scale: 0.17 spans 0 to 0.34, 0.51
            // spans 0.34 to 0.68, and 0.84 with width 0.16 spans 0.68 to 1.0.
            layouts.Add(new Layout(id++, "Six layers with one focus layer", true, 2,
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.5f, Height = 1.0f, HPosition = -0.5f
                                                   },
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.25f, Height = 0.5f, HPosition = 0.25f, VPosition = -0.50f
                                                   },
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.25f, Height = 0.5f, HPosition = 0.75f, VPosition = -0.50f
                                                   },
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.17f, Height = 0.5f, HPosition = 0.17f, VPosition = 0.50f
                                                   },
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.17f, Height = 0.5f, HPosition = 0.51f, VPosition = 0.50f
                                                   },
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.16f, Height = 0.5f, HPosition = 0.84f, VPosition = 0.50f
                                                   }
                                   ));

            return layouts;
        }
        
        /// <summary>
        /// Mirror of BuildDualOutputLayoutsAB. It has the same IDs, names, widths, heights,
        /// VPositions and whiteboard flags, with every HPosition negated, so the large first frame
        /// sits on the positive half.
        /// </summary>
        private static List<Layout> BuildDualOutputLayoutsBA()
        {
            List<Layout> layouts = new List<Layout>();

            int id = 0;
            layouts.Add(new Layout(id++, "Clear Screens", false, 2));

            // Same name as the AB entry, but the frame is at HPosition 0.5, mirroring AB's -0.5.
            layouts.Add(new Layout(id++, "Single Layer Left Aligned", true, 2,
                                    new LayoutKeyFrame()
                                                    {                                                        
                                                        Width = 0.5f, Height = 1.0f, HPosition = 0.5f
                                                    }
                                    ));

            // Takes ID 2 with frame order BA: 0.5 first, then -0.5.
            layouts.Add(BuildDualOutputFullScreenLayoutBA(id++));

            // The quarter columns are listed from -0.25 outward to -0.75, mirroring AB's 0.25 then
            // 0.75.
            layouts.Add(new Layout(id++, "Three Layers", true, 2,
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.5f, Height = 1.0f, HPosition = 0.5f
                                                   },
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.25f, Height = 1.0f, HPosition = -0.25f
                                                   },
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.25f, Height = 1.0f, HPosition = -0.75f
                                                   }));

            // Frames are listed from 0.75 down to -0.75, the reverse of AB's order, so the frame
            // at each list index is the mirror of AB's frame at that index.
            layouts.Add(new Layout(id++, "Four Layers even spacing", false, 2,                                   
                                   new LayoutKeyFrame()
                                   {
                                       Width = 0.25f, Height = 1.0f, HPosition = 0.75f
                                   },
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.25f, Height = 1.0f, HPosition = 0.25f
                                                   },
                                   new LayoutKeyFrame() { Width = 0.25f, Height = 1.0f, HPosition = -0.25f },
                                   new LayoutKeyFrame() { Width = 0.25f, Height = 1.0f, HPosition = -0.75f }
                                   ));

            // The lower quarter-width frame is centred at -0.5, the middle of the negative half.
            layouts.Add(new Layout(id++, "Four Layers with one focus layer", true, 2,
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.5f, Height = 1.0f, HPosition = 0.5f
                                                   },
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.25f, Height = 0.5f, HPosition = -0.25f, VPosition = -0.50f
                                                   },
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.25f, Height = 0.5f, HPosition = -0.75f, VPosition = -0.50f
                                                   },
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.25f, Height = 0.5f, HPosition = -0.5f, VPosition = 0.50f
                                                   }));


            layouts.Add(new Layout(id++, "Five layers with one focus layer", true, 2,
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.5f, Height = 1.0f, HPosition = 0.5f
                                                   },
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.25f, Height = 0.5f, HPosition = -0.25f, VPosition = -0.50f
                                                   },
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.25f, Height = 0.5f, HPosition = -0.75f, VPosition = -0.50f
                                                   },
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.25f, Height = 0.5f, HPosition = -0.25f, VPosition = 0.50f
                                                   },
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.25f, Height = 0.5f, HPosition = -0.75f, VPosition = 0.50f
                                                   }));

            // The lower row mirrors AB's: centres -0.17, -0.51 and -0.84 with widths 0.17, 0.17
            // and 0.16.
            layouts.Add(new Layout(id++, "Six layers with one focus layer", true, 2,
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.5f, Height = 1.0f, HPosition = 0.5f
                                                   },
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.25f, Height = 0.5f, HPosition = -0.25f, VPosition = -0.50f
                                                   },
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.25f, Height = 0.5f, HPosition = -0.75f, VPosition = -0.50f
                                                   },
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.17f, Height = 0.5f, HPosition = -0.17f, VPosition = 0.50f
                                                   },
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.17f, Height = 0.5f, HPosition = -0.51f, VPosition = 0.50f
                                                   },
                                   new LayoutKeyFrame()
                                                   {
                                                       Width = 0.16f, Height = 0.5f, HPosition = -0.84f, VPosition = 0.50f
                                                   }
                                   ));

            return layouts;
        }

        /// <summary>
        /// Replaces the caller's list with a new list of the whiteboard-capable layouts in their
        /// original order, without renumbering IDs. The ref lets the new list reach the caller;
        /// without it the reassignment would be lost and the unfiltered list returned. A null list
        /// would make Where throw ArgumentNullException, but both callers pass newly built lists.
        /// </summary>
        private static void ConfigureOutputLayoutsForWhiteboardEnabledMode(ref List<Layout> layouts) 
        {
            layouts = new List<Layout>(layouts.Where(l => l.SupportsWhiteBoard));    
        }
    }
}
