/*
 * Data shapes for uploading the stop list. A snapshot holds the remaining amounts, each for a
 * product and size, taken at a UTC time. The upload request carries those positions together with
 * the common request fields, and the server answers with a success flag and a description.
 */
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.ZenbeNo.MenuTransfer;
using Resto.Front.Api.ZenbeNo.Models;
using Resto.Front.Api.ZenbeNo.Models.ReqResp;
using System;

namespace Resto.Front.Api.ZenbeNo.Stoplist.Models
{
    public class AddStoplistRequest : BaseReqRespModel
    {
        public DateTime timestamp { get; set; }
        public StoplistPositionDto[] positions { get; set; }
    }

    public class AddStopListResponse
    {
        public bool success { get; set; }

        public string description { get; set; }
    }

    public class StoplistSnapshot
    {
        public DateTime timestamp { get; set; }
        public StoplistPositionDto[] data { get; set; }
    }

    public class StoplistPositionDto
    {
        public MenuProductDto product { get; set; }

        /// <summary>
        /// Product and size together identify a position, matching the key of the host's
        /// remaining-amounts map.
        /// </summary>
        public IProductSize size { get; set; }

        public decimal remainings { get; set; }
    }
}
