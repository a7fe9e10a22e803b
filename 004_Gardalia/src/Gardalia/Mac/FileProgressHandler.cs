/*
 * Reports file-transfer progress outward by turning each IFileProgress call into one response
 * message. Every method follows the same ResponseStart, set arguments, ResponseExecute,
 * ResponseExecuteCompleted sequence and attaches the identifier given at construction, so several
 * handlers can report at once and each message can be matched to its own display.
 */
using Gardalia.Interfaces;

namespace Gardalia.Mac
{
    public class FileProgressHandler : IFileProgress {
        
        /// <summary>
        /// Fixed for the handler's lifetime and sent as the "identifier" argument with every
        /// message.
        /// </summary>
        private int progressID;
        
        public FileProgressHandler(int identifier)
        {
            progressID = identifier;
        }
        
        public void SetFilename(string name)
        {   
            // A null name is sent as an empty string, so the filename argument always carries a
            // value.
            if(name == null)
                name = "";
            
            ResponseHandler.ResponseStart(ResponseType.eFileProgressSetFileName, 0);
            ResponseHandler.ResponseSetArgument("filename", name);
            ResponseHandler.ResponseSetIntArgument("identifier", progressID);
            ResponseHandler.ResponseExecute();
            ResponseHandler.ResponseExecuteCompleted();
        }
        
        public void SetProgress(int current, int total)
        {
            ResponseHandler.ResponseStart(ResponseType.eFileProgressSetProgress, 0);
            ResponseHandler.ResponseSetIntArgument("val", current);
            ResponseHandler.ResponseSetIntArgument("total", total);
            ResponseHandler.ResponseSetIntArgument("identifier", progressID);
            ResponseHandler.ResponseExecute();
            ResponseHandler.ResponseExecuteCompleted();
        }
        
        public void SetProgress(double percent)
        {
            ResponseHandler.ResponseStart(ResponseType.eFileProgressSetPercent, 0);
            // The cast truncates toward zero, so 42.9 percent is sent as 42 and 99.99 as 99.
            ResponseHandler.ResponseSetIntArgument("percent", (int) percent);
            ResponseHandler.ResponseSetIntArgument("identifier", progressID);
            ResponseHandler.ResponseExecute();   
            ResponseHandler.ResponseExecuteCompleted();
        }

        public void CloseForm()
        {
            ResponseHandler.ResponseStart(ResponseType.eFileProgressFinished, 0);
            ResponseHandler.ResponseSetIntArgument("identifier", progressID);
            ResponseHandler.ResponseExecute();
            ResponseHandler.ResponseExecuteCompleted();
        }
        
    }
}
