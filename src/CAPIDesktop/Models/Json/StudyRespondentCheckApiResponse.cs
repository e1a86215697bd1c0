/*
 * Reply listing the server's respondents, each read from "sys_RespNum" and "sys_EndTimeStamp".
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CAPIDesktop.Models.Json
{
    public class StudyRespondentCheckApiResponse : ApiResponse
    {
        [JsonProperty(PropertyName = "respondents")]
        public IEnumerable<ServerRespondent> Respondents { get; set; }
    }

    public class ServerRespondent
    {
        [JsonProperty(PropertyName = "sys_RespNum")]
        public int RespondentNumber { get; set; }
        [JsonProperty(PropertyName = "sys_EndTimeStamp")]
        public long EndTimestamp { get; set; }
    }
}
