/*
 * Holds the outcome of decoding a worker join bundle, either a bundle or an error text, and
 * success depends only on whether the bundle is present.
 */
using System.Diagnostics.CodeAnalysis;

namespace RevProxy.Models;

public readonly record struct JoinBundleDecodeResult(
    WorkerJoinBundleModel? Bundle,
    string? Error)
{
    /// <summary>
    /// After a true IsSuccess check, the compiler treats Bundle as non-null, so callers need no
    /// extra null check.
    /// </summary>
    [MemberNotNullWhen(true, nameof(Bundle))]
    public bool IsSuccess =>
        Bundle != null;

    public static JoinBundleDecodeResult Success(
        WorkerJoinBundleModel bundle) =>
        new JoinBundleDecodeResult(
            Bundle: bundle,
            Error: null);

    public static JoinBundleDecodeResult Failure(string error) =>
        new JoinBundleDecodeResult(
            Bundle: null,
            Error: error);
}
