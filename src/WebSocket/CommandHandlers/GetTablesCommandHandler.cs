/*
 * Answers the GetTables WebSocket command by reading the restaurant sections of the host terminal
 * group from the plugin context and projecting them into an anonymous payload. Each section
 * carries its tables and, when a schema exists, its layout elements (marks, tables, rectangles,
 * ellipses) with position, size, angle and ARGB colors. The crmId given at construction is echoed
 * with a fresh correlationId, and any exception thrown inside the try becomes a failed result with
 * errorCode INTERNAL_ERROR.
 */
using System;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.Models.ReqResp;
using System.Linq;
using System.Threading.Tasks;

namespace Resto.Front.Api.ZenbeNo.WebSocket.CommandHandlers
{
    public class GetTablesCommandHandler : BaseWebSocketCommandHandler
    {
        /// <summary>
        /// Static, so one logger is shared by every instance, created with the class name.
        /// </summary>
        private static readonly PluginLogger _logger = new PluginLogger(nameof(GetTablesCommandHandler));
        /// <summary>
        /// Echoed in every success payload; the error path reports the crmId carried by the request
        /// instead.
        /// </summary>
        private readonly string crmId;
        public GetTablesCommandHandler(string crmId)
        {
            this.crmId = crmId;
        }

        /// <summary>
        /// Marked async but awaits nothing, so the body runs synchronously and the returned task is
        /// already complete. The Select projections stored in data are lazy: tables and schema
        /// elements are read only when data is enumerated, so errors raised then do not reach the
        /// catch below.
        /// </summary>
        public override async Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            var handleResult = new CommandHandleResult();
            try
            {

                // Set before any front API call; if a call throws, the catch returns a new result,
                // so this success flag never reaches a failure.
                handleResult.success = true;
                handleResult.description = "Success";
                // Only sections of the host's own terminal group are returned.
                var hostTerminalsGroup = PluginContext.Operations.GetHostTerminalsGroup();
                // Per section, terminalGroupId is null when TerminalsGroup is null, tables are
                // ordered by Number, and isDeleted is the negation of IsActive.
                // TryGetSectionSchema is called once per schema field; when it returns null,
                // width, height, revision and every element list become null, while
                // schema.isDeleted stays false. A table element whose Table is null gets a null
                // tableId.
                var sections =
                    PluginContext.Operations.GetTerminalsGroupRestaurantSections(hostTerminalsGroup);

                // логика преобразования
                handleResult.data = new
                {
                    correlationId = Guid.NewGuid(),
                    crmId = this.crmId,
                    restaurantSections = sections.Select(x => new
                    {
                        id = x.Id,
                        terminalGroupId = x.TerminalsGroup?.Id,
                        name = x.Name,
                        tables = x.Tables.OrderBy(t => t.Number).Select(y => new
                        {
                            number = y.Number,
                            name = y.Name,
                            isDeleted = !y.IsActive,
                            id = y.Id
                        }),
                        schema = new
                        {
                            width = x.TryGetSectionSchema()?.Width,
                            height = x.TryGetSectionSchema()?.Height,
                            markElements = x.TryGetSectionSchema()?.MarkElements.Select(y => new
                            {
                                text = y.Text,
                                font =
                                    new
                                    {
                                        fontFamily = y.Font.FontFamily,
                                        size = y.Font.Size,
                                        fontStyle = y.Font.FontStyle
                                    },
                                color = new
                                {
                                    a = y.Color.A,
                                    r = y.Color.R,
                                    g = y.Color.G,
                                    b = y.Color.B
                                },
                                x = y.X,
                                y = y.Y,
                                z = y.Z,
                                angle = y.Angle,
                                width = y.Width,
                                height = y.Height
                            }),
                            tableElements = x.TryGetSectionSchema()?.TableElements.Select(y => new
                            {
                                tableId = y.Table?.Id,
                                x = y.X,
                                y = y.Y,
                                z = y.Z,
                                angle = y.Angle,
                                width = y.Width,
                                height = y.Height,
                            }),
                            rectangleElements = x.TryGetSectionSchema()?.RectangleElements.Select(y => new
                            {
                                color = new
                                {
                                    a = y.Color.A,
                                    r = y.Color.R,
                                    g = y.Color.G,
                                    b = y.Color.B
                                },
                                x = y.X,
                                y = y.Y,
                                z = y.Z,
                                angle = y.Angle,
                                width = y.Width,
                                height = y.Height,
                            }),
                            ellipseElements = x.TryGetSectionSchema()?.EllipseElements.Select(y => new
                            {
                                color = new
                                {
                                    a = y.Color.A,
                                    r = y.Color.R,
                                    g = y.Color.G,
                                    b = y.Color.B
                                },
                                x = y.X,
                                y = y.Y,
                                z = y.Z,
                                angle = y.Angle,
                                width = y.Width,
                                height = y.Height,
                            }),
                            revision = x.TryGetSectionSchema()?.Version,
                            isDeleted = false
                        }
                    })
                };

                return handleResult;
            }
            catch (Exception e)
            {
                // Logs the full exception; the caller receives only its message.
                _logger.Error("Error while handling GetTables command", e);
                // For a request crmId of abc, the description reads "CrmId: abc. " followed by the
                // exception message.
                return new CommandHandleResult
                {
                    success = false,
                    description = $"CrmId: {request.crmId}. {e.Message}",
                    errorCode = "INTERNAL_ERROR"
                };
            }

        }
    }
}
