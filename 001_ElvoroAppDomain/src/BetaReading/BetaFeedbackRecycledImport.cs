/*
 * Keeps an import receipt with its former order index and recycle time. ReceiptId and
 * DisplayFileName read straight from the receipt.
 */
using System;

namespace Elvoro.AppDomain.BetaReading {
	public sealed record BetaFeedbackRecycledImport(
		BetaFeedbackImportReceipt Receipt,
		int OriginalReceiptOrderIndex,
		DateTimeOffset RecycledAtUtc) {
		public Guid ReceiptId => Receipt.ReceiptId;

		public string DisplayFileName => Receipt.DisplayFileName;
	}
}
