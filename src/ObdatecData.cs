 /*
  * Settings payload with its hash and an access token, as carried inside ConnectResponse.
  */
 using Resto.Front.Api.ZenbeNo.Models;
 
 namespace Resto.Front.Api.ZenbeNo
 {
     public class ObdatecData
     {
         public string access_token { get; set; }
         public string hash { get; set; }
         public ObdatecSettings settings { get; set; }
     }
 }
