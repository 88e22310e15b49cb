/*
 * Implements the driver operations on top of an MsrLib device instance. FormEntry and SigCap
 * follow one pattern: check support and the device, open a single-event operation inside using,
 * and run it with the request's cancellation token and clamped timeout. The resulting event then
 * becomes the response. A successful event fills data and, when present, a signature serialized in
 * the requested format; any other result goes through OperationFailed, which maps the MsrLib
 * result to a decision letter and error code. Subclasses turn on form entry by overriding
 * SupportsFormEntry and CreateUserInputOptions.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MsrLib;
using MsrLib.SigCap;

namespace WelsaLor.PoiDrivers
{
    internal class MsrLibPoiDriver : PoiDriver
    {
        public MsrLibPoiDriver(MsrLib.IMsrDeviceInstance dev)
        {
            _dev = dev;
        }

        protected readonly MsrLib.IMsrDeviceInstance _dev;

        /// <summary>
        /// Reads the logger from the device on each access, so a driver built with a null device
        /// has to override this.
        /// </summary>
        public override MsrLib.Logging.IMsrLogger Logger => _dev.GetLogger();

        /// <summary>
        /// Sets the three error fields and returns the same object, so callers can return it
        /// directly.
        /// </summary>
        private static T SetDecisionErrorMessage<T>(T rsp, string decisionCode, string errorCode, string errorMessage) where T : ResponseBase
        {
            rsp.Decision = decisionCode;
            rsp.ErrorCode = errorCode;
            rsp.Message = errorMessage;
            return rsp;
        }

        /// <summary>
        /// A null Result becomes the enum's default value, and a null ErrorMessage falls back to
        /// the result's name. Several results share a code: CollectionMissingData and
        /// CollectionTimeout give 3121, UnrecognizedCard and UnsupportedCard give 3132, and
        /// CinEntryTimeout and Timeout give 3128. The letter depends on the case, e.g. NoPower is
        /// R/3127 while ConfirmNo is E/3127; results not listed, including Success, give E/3135.
        /// </summary>
        public static T OperationFailed<T>(T rsp, MsrOperationEventArgs e) where T : ResponseBase
        {
            var r = e.Result.GetValueOrDefault();
            var msg = e.ErrorMessage ?? r.ToString();

            switch (r)
            {
                case MsrOperationResult.CinEntryCancel: return SetDecisionErrorMessage(rsp, "E", "3137", msg);
                case MsrOperationResult.Decline: return SetDecisionErrorMessage(rsp, "R", "3124", msg);
                case MsrOperationResult.DevUnknown: return SetDecisionErrorMessage(rsp, "E", "3129", msg);
                case MsrOperationResult.Error: return SetDecisionErrorMessage(rsp, "R", "3125", msg);
                case MsrOperationResult.InsufficientData: return SetDecisionErrorMessage(rsp, "R", "3134", msg);
                case MsrOperationResult.InvalidData: return SetDecisionErrorMessage(rsp, "R", "3126", msg);
                case MsrOperationResult.NoPower: return SetDecisionErrorMessage(rsp, "R", "3127", msg);
                case MsrOperationResult.NothingFound: return SetDecisionErrorMessage(rsp, "E", "3141", msg);
                case MsrOperationResult.CollectionMissingData: return SetDecisionErrorMessage(rsp, "E", "3121", msg);
                case MsrOperationResult.CollectionTimeout: return SetDecisionErrorMessage(rsp, "E", "3121", msg);
                case MsrOperationResult.CinEntryTimeout: return SetDecisionErrorMessage(rsp, "E", "3128", msg);
                case MsrOperationResult.Busy: return SetDecisionErrorMessage(rsp, "E", "3130", msg);
                case MsrOperationResult.TransactionAborted: return SetDecisionErrorMessage(rsp, "R", "3138", msg);
                case MsrOperationResult.InternalError: return SetDecisionErrorMessage(rsp, "F", "3131", msg);
                case MsrOperationResult.NotSupported: return SetDecisionErrorMessage(rsp, "E", "3143", msg);
                case MsrOperationResult.UnsupportedChipCard: return SetDecisionErrorMessage(rsp, "E", "3145", msg);
                case MsrOperationResult.UnsupportedManualCard: return SetDecisionErrorMessage(rsp, "E", "3146", msg);
                case MsrOperationResult.UnrecognizedCard: return SetDecisionErrorMessage(rsp, "E", "3132", msg);
                case MsrOperationResult.UnsupportedCard: return SetDecisionErrorMessage(rsp, "E", "3132", msg);
                case MsrOperationResult.ConfirmNo: return SetDecisionErrorMessage(rsp, "E", "3127", msg);
                case MsrOperationResult.Cancel: return SetDecisionErrorMessage(rsp, "E", "3133", msg);
                case MsrOperationResult.Timeout: return SetDecisionErrorMessage(rsp, "E", "3128", msg);
                default: return SetDecisionErrorMessage(rsp, "E", "3135", msg);
            };
        }

        public override ResponseBase FormEntry(FormEntryRequest req)
        {
            // Support is checked before the device, so a driver without form entry reports
            // NotSupported even when it has no device; a null options object also means
            // NotSupported.
            if (!SupportsFormEntry) return NotSupported(req);

            var d = _dev;
            if (d == null) return NoDevice(req);

            var opt = CreateUserInputOptions(req);
            if (opt == null) return NotSupported(req);

            MsrLib.MsrOperationEventArgs evt;
            SingleEventOperationResult r;
            // The operation is disposed before the event is examined; only the captured result and
            // event are used after that.
            using (var meo = d.OpenUserInputOperation(opt))
            {
                r = meo.RunSingleEventOperation(req.CancellationToken, GetTimeout(req));
                evt = r.Event;
            }
            // A timeout and a missing event are reported with decision F, unlike the E/3128 that
            // OperationFailed gives for a timeout result.
            if (r.Timeout) return req.CreateErrorResponse("F", "3128", "Timeout");
            if (evt == null) return req.CreateErrorResponse("F", "3121", "NoResponse");

            var rsp = req.CreateResponse();
            if (evt.Result == MsrOperationResult.Success)
            {
                rsp.data = evt.InputData;
                if (evt.SigCapData != null)
                {
                    var sig = SerializedSignatureData.Create(evt.SigCapData, req.sigFormat);
                    rsp.sigFormat = sig.Format;
                    rsp.signature = sig.Data;
                }
                return rsp;
            }
            else
            {
                return OperationFailed(rsp, evt);
            }
        }

        /// <summary>
        /// These defaults leave form entry off; FormEntry only runs when a subclass overrides both
        /// members.
        /// </summary>
        public virtual bool SupportsFormEntry => false;
        protected virtual MsrLib.UserInputOptions CreateUserInputOptions(FormEntryRequest req) => null;

        public override ResponseBase LineDisplay(LineDisplayRequest req)
        {
            return NotSupported(req);
        }

        public override ResponseBase DevInfo(DevInfoRequest req)
        {
            var d = _dev;
            if (d == null) return NoDevice(req);

            var rsp = req.CreateResponse();

            var props = d.Properties;
            var attribs = d.GetDeviceAttributes(System.Globalization.CultureInfo.CurrentUICulture);
            // Properties come first, tagged with detailClass "prop", followed by the device
            // attributes for the current UI culture; the list is sized up front to hold both.
            var list = new List<DevInfoAttribute>(props.Count + attribs.Length);

            foreach (string key in props)
                list.Add(new DevInfoAttribute { detailClass = "prop", key = key, value = props[key] });
            foreach (var attrib in attribs)
                list.Add(DevInfoAttribute.Convert(attrib));

            rsp.attributes = list.ToArray();
            return rsp;
        }

        public override ResponseBase SigCap(SigCapRequest req)
        {
            var d = _dev;
            if (d == null) return NoDevice(req);
            // Only a device that reports SigCapGraph as Supported can capture; any other status
            // gives NotSupported.
            if (d.IsFeatureSupported(MsrDeviceFeature.SigCapGraph) != MsrDeviceFeatureStatus.Supported)
                return NotSupported(req);

            MsrLib.SigCapOptions opt = new SigCapOptions();
            opt.Prompt = req.prompt;

            MsrLib.MsrOperationEventArgs evt;
            SingleEventOperationResult r;
            using (var meo = d.OpenSigCapOperation(opt))
            {
                r = meo.RunSingleEventOperation(req.CancellationToken, GetTimeout(req));
                evt = r.Event;
            }
            if (r.Timeout) return req.CreateErrorResponse("F", "3128", "Timeout");
            if (evt == null) return req.CreateErrorResponse("F", "3121", "NoResponse");

            var rsp = req.CreateResponse();
            // A success event without signature data also goes to OperationFailed; since Success
            // is not mapped there, it ends as E/3135 with the message "Success" unless the event
            // carries an error message.
            if (evt.Result == MsrOperationResult.Success && evt.SigCapData != null)
            {
                var sig = SerializedSignatureData.Create(evt.SigCapData, req.sigFormat);
                rsp.sigFormat = sig.Format;
                rsp.signature = sig.Data;
                return rsp;
            }
            else
            {
                return OperationFailed(rsp, evt);
            }
        }
    }
}
