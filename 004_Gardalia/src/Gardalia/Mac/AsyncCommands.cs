/*
 * Handles the share-address-book request asynchronously: ExecuteArrayResponse queues the work on a
 * thread pool thread and returns null at once, and the result reaches the caller later through
 * ResponseHandler. The worker flattens the session's address book into strings and sends them as
 * the "sharelist" argument of an eEndGetShareAddressBook response. Other command types do nothing.
 */
using System.Threading;
using System.Collections.Generic;
using Gardalia.Objects;
using Gardalia.WebServices;
using LanveVan.Objects;
using LanveVan.Classes;

namespace Gardalia.Mac {
    public class AsyncCommands : Command {
        private CommandType _type;

        public AsyncCommands(CommandType type) {
            _type = type;
        }

        public override int Execute() {
            return 0;
        }

        public override string ExecuteStringResponse() {
            return "Unimplemented";
        }

        public override string[] ExecuteArrayResponse() {
            switch (_type) {
                case CommandType.eBeginGetShareAddressBook:
                    BeginGetShareAddressBook();
                    break;
            }

            return null;
        }

        private void BeginGetShareAddressBook() {
            ThreadPool.QueueUserWorkItem(new WaitCallback(EndGetShareAddressBook));
        }

        private void EndGetShareAddressBook(object state) {
            // Stays null when there is no user session, so a response is still sent, with a null
            // "sharelist".
            string[] shareAdressBook = null;

            if (LanveVan.Startup.UserSession != null) {
                List<AddressBookEntry> addressBook = LanveVan.Startup.UserSession.SynchronisationHandler.GetAddressBook();

                List<string> addressBookList = new List<string>();
                foreach (AddressBookEntry entry in addressBook) {
                    // Each entry becomes one string, first name + "\t" + last name + "\t" +
                    // email. A reader splitting on tabs gets the three fields.
                    addressBookList.Add(entry.FirstName + "\t" + entry.LastName + "\t" +
                        entry.EmailAddress);
                }

                shareAdressBook = addressBookList.ToArray();
            }

            // The four calls run in this order on the pool thread: start the response, attach the
            // argument, execute, then mark it completed.
            ResponseHandler.ResponseStart(ResponseType.eEndGetShareAddressBook, 0);
            ResponseHandler.ResponseSetStringArrayArgument("sharelist", shareAdressBook);
            ResponseHandler.ResponseExecute();
            ResponseHandler.ResponseExecuteCompleted();
        }
    }
}
