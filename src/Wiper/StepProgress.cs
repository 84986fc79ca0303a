using System;

namespace ShredderComInterop.Wiper
{
	public class StepProgress : ItemProgress
	{
        public int Step;      // means which stage is it in now. 7passes and 35passes can have diferrent step with same step index.
        public int Steps;     // total steps ShredderCore will have for each file.

        /// <summary>
        /// Hides the base Clone rather than overriding it. Called through an ItemProgress
        /// reference, the base version runs, and MemberwiseClone still copies Step and Steps.
        /// </summary>
        public StepProgress Clone(){
			StepProgress progress = this.MemberwiseClone() as StepProgress;

            progress.Step = this.Step;
            progress.Steps = this.Steps;
			progress.Ticket = Guid.NewGuid();
			return progress;
		}
	}
}
