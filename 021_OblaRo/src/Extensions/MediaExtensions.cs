using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using OblaRo.Comparers;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Models;
using OblaRo.Spatial;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Extensions {

	public static class MediaExtensions {

		public static IL1Media? FindL1Media( this IMediaRecord r ) => r is IL1Media l1 ? l1 : r is IL2Media l2 ? l2.Parent : r is IL3Media l3 ? l3.Parent?.Parent : r is IL4Media l4 ? l4.Parent?.Parent?.Parent : null;

		public static async Task<IMediaRecord?> ResolveSelectionRecord( this IMediaRecord record, IRepository repository ) {

			var l1 = record as IL1Media;
			IMediaRecord? firstChild = null;

			// Script records and L1 records without children select themselves, as does an L1
			// whose first child is not an IMediaRecord.
			var usesFirstChild = ( l1 is not null ) && record.HasChildren && ( record is not IScriptRecord );

			if ( usesFirstChild ) {
				firstChild = ( await l1!.GetChildAt( 0, repository ) ) as IMediaRecord;
				usesFirstChild = ( firstChild is not null );
			}

			return usesFirstChild ? firstChild : record;
		}

		public static IL2Media? FindL2Media( this IMediaRecord r ) => r is IL2Media l2 ? l2 : r is IL3Media l3 ? l3.Parent : r is IL4Media l4 ? l4.Parent?.Parent : null;

		public static IL3Media? FindL3Media( this IMediaRecord r ) => r is IL3Media l3 ? l3 : r is IL4Media l4 ? l4.Parent : null;

		public static IAdmittableRecord? FindAdmittable( this IMediaRecord r ) {

			// An attached media record replaces r. The nearest admittable level then wins: the
			// record, then its L2, then its L1. An L3 ancestor is never tried.
			var attachedMedia = r.GetAttachmentOrSelf( true ) as IMediaRecord;

			if ( attachedMedia is not null ) {
				r = attachedMedia;
			}

			return r as IAdmittableRecord
				?? FindL2Media( r ) as IAdmittableRecord
				?? FindL1Media( r ) as IAdmittableRecord;
		}

		public static MediaDatabaseKey Find( this IReadOnlyArray<MediaDatabaseKey> keys, MediaId mediaId ) {
			return keys.FirstOrDefault( m => MediaIdComparer.Default.Equals( m.MediaId, mediaId ) );
		}

		public static async Task<IReadOnlyArray<MediaDatabaseKey>> FindMediaKeys( this IRepositoryReadContext repository, IReadOnlyArray<MediaId> mediaIds, IReadOnlyArray<MediaDatabaseKey>? additionalKeysToSearch = null ) {
			additionalKeysToSearch ??= ReadOnlyArray<MediaDatabaseKey>.Empty;

			var found = new List<MediaDatabaseKey>();

			List<MediaId> newMediaIds = [];

			// Deriving the media record keys here, minimizing the need for
			// subsequent DB queries later
			foreach ( var id in mediaIds ) {

				// Keys found here come first in the result and repository keys after, so the
				// output does not follow mediaIds order.
				var aKey = additionalKeysToSearch.FirstOrDefault( k => MediaIdComparer.Default.Equals( k.MediaId, id ) );

				if ( !aKey.IsEmpty ) {
					found.Add( aKey );
				}
				else {
					newMediaIds.Add( id );
				}
			}
			IReadOnlyArray<MediaDatabaseKey> records = ( await repository.FindByMediaId( newMediaIds.AsReadOnlyArray() ) )
				.SelectToReadOnly(
					( f ) => new MediaDatabaseKey( f )
				);

			found.AddRange( records );

			return found.AsReadOnlyArray();
		}

		/// <summary>
		/// Fits an image drawing to an enlarged resolution after a delay,
		/// provided enhancement is still likely, the check still passes and
		/// the operation hasn't been cancelled.
		/// </summary>
		public static async Task EnhanceChecked( this CanvasDrawing d , ICanvasContext ctx ,  int delayMs = 0, Func<bool>? check = null, CancellationToken token = default ) {

			if ( d is not ImageDrawing i) {
				return;
			}
			
			// No sleeping necessary in the common case of not needing to enhance
			// because the graphics size is large enough
			if ( !ctx.IsMediaEnhancementLikely() ) {
				return;
			}
			
			
			if ( !ctx.IsMediaEnhancementLikely() ) {
				return;
			}

			if ( check?.Invoke() == false || token.IsCancellationRequested ) {
				return; // Media at this time is no longer being used
			}

			// Cancellation during the wait throws TaskCanceledException from Task.Delay instead of
			// returning; delayMs must be 0 or more, or -1.
			await Task.Delay( delayMs, token );
			
			// State may change during the delay, so every condition is tested again.
			if ( !ctx.IsMediaEnhancementLikely() ) {
				return;
			}

			if ( check?.Invoke() == false || token.IsCancellationRequested ) {
				return; // Media at this time is no longer being used
			}

			SizeI screenSize = ctx.Resolution;
			// Enhancement needs a presentation context, so 1.5 applies only when it is not
			// presenting: 1920x1080 becomes 3840x2160 while presenting and 2880x1620 otherwise.
			float scale = ctx is IPresentationContext ps && ps.IsPresenting ? 2f : 1.5f;
			
			SizeI size = screenSize * scale;
			await i.FitToResolution( size, token);
		}
		public static bool IsMediaEnhancementLikely( this ICanvasContext ctx ) {
			// Heights of 1440 and above never enhance.
			return ctx is IPresentationContext pc && pc.Settings.ToolSettings.Tool.IsEnhancingTool() && ctx.Resolution.Height < 1440;
		}

	}
}
