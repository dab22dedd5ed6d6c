/*
 * Turns a PdfOptimizerParameters into an ordered list of qpdf command-line tokens: flags for each
 * enabled option, then the fixed verbose and progress flags, then the input and output paths,
 * which always come last.
 */
using System.Collections.Generic;
using OblaRo.Collections;
using OblaRo.Graphics;

namespace OblaRo.Media {
	public static class QPDFOptimizerExtensions {
		public static IReadOnlyArray<string> ToArguments(this PdfOptimizerParameters opts) {
			var args = new List<string>();
			
			//https://qpdf.readthedocs.io/en/stable/cli.html
			if(opts.Linearize) args.Add("--linearize");
			if(opts.DisableObjectStreams) args.Add("--object-streams=disable");
			if(opts.CoalescePageContents) args.Add("--coalesce-contents");
			if(opts.FlattenAnnotations) args.Add("--flatten-annotations=screen");
			if(opts.AutoRecover == false) args.Add("--suppress-recovery");
			if (opts.OptimizeImages) {
				args.Add("--optimize-images");
				//force all images to be re-encoded
				args.Add("--oi-min-width=0");
				args.Add("--oi-min-height=0");
				args.Add("--oi-min-area=0");
				//externalize all inline images
				args.Add("--externalize-inline-images");
				args.Add("--ii-min-bytes=0");
			}
			if(opts.DisableStreamCompression) {
				args.Add("--compress-streams=n");
				args.Add("--decode-level=all");
			}
			if(opts.RemoveUnreferencedResources) {
				args.Add("--remove-unreferenced-resources=auto");
			}
			args.Add($"--verbose");
			args.Add($"--progress");
			// Each path is wrapped in double quotes with inner quotes backslash-escaped, because
			// the caller joins every token with spaces into one argument string; a null path
			// yields an empty quoted pair.
			args.Add($"\"{opts.InputFilePath?.Replace("\"", "\\\"")}\"");
			args.Add($"\"{opts.OutputFilePath?.Replace("\"", "\\\"")}\"");
			
			return args.AsReadOnlyArray();
		}
	}
}
