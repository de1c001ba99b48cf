/*
 * Carries a success flag, a message and a data payload back to light-app clients.
 */
namespace Kingdee.BOS.ServiceFacade.ServicesStub
{
   public class LightAppResult
    {
        public bool Sucess { get;set; }
        public string Message { get; set; }
        public object Data { get; set; }
    }

}
