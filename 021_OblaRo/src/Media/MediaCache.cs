/*
 * Keeps media objects under a key built from the normalized file path, with the page number
 * appended for pages. Keys come two ways: from a media object's source file, via the function
 * given to the base cache, and from a MediaRecordSet when looking up. Both map the path to its UNC
 * form when possible and pass it through PreparePath, so one file gives one key. FindOrAdd hands
 * the factory to GetOrAdd; Find only looks up.
 */
using System;
using OblaRo.Collections;
using OblaRo.IO;
using OblaRo.Models;
namespace OblaRo.Media;
public sealed class MediaCache:Cache<IMedia>
{
    public MediaCache(IFileManager fileManager):base(TryGetCacheKeyFromMedia)
    {
        FileManager=fileManager;
        MaxCount=30;
    }
    public IMedia? FindOrAdd(MediaRecordSet record,Func<MediaRecordSet,IMedia?> factory)
    {
        if(!TryGetCacheKeyFromRecord(record,out CacheKey key))
        {
            return null;
        }
        // The key argument is ignored; the factory builds from the captured record.
        return GetOrAdd(key,k=>factory(record));
    }
    public IMedia? Find(MediaRecordSet records)
    {
        if(!TryGetCacheKeyFromRecord(records,out CacheKey key))
        {
            return null;
        }
        return TryGet(key,out IMedia media)==false?null:media;
    }
    bool TryGetCacheKeyFromRecord(MediaRecordSet record,out CacheKey key)
    {
        key=default;
        // Empty records and sources without a file give no key, so both lookups return null.
        if(record.IsEmpty || record.MediaSourceRecord is not IRecordWithFile fileRecord)
        {
            return false;
        }
        string path=fileRecord.GetAbsoluteFilePath();
        if(path is null)
        {
            return false;
        }
        if(FileManager.TryGetUncPath(path,out string? mappedPath))
        {
            path=mappedPath;
        }
        path=FileManager.PreparePath(path);
        if(record.MediaSourceRecord is Page page)
        {
            // Only pages in multi-page files get the page suffix; for page 3 of a file the key is
            // the prepared path followed by ":3".
            if(page.IsMultiPageFile)
            {
                int pageNumber=page.GetPageNumberInFile();
                key=GetCacheKey(path,pageNumber);
            }
            else
            {
                key=GetCacheKey(path);
            }
        }
        else
        {
            key=GetCacheKey(path);
        }
        // A blank key is treated as no key.
        return !string.IsNullOrWhiteSpace(key.Value);
    }
    /// <summary>
    /// Given to the base cache to key media objects it stores.
    /// </summary>
    static bool TryGetCacheKeyFromMedia(IMedia? media,out CacheKey key)
    {
        return TryGetCacheKeyFromFile(media?.Parameters?.Source,out key);
    }
    static bool TryGetCacheKeyFromFile(IMediaFile? file,out CacheKey key)
    {
        key=default;
        if(file is null)
        {
            return false;
        }
        string path=file.Path;
        if(path is null)
        {
            return false;
        }
        if(file.FileManager.TryGetUncPath(path,out string? mappedPath))
        {
            path=mappedPath;
        }
        path=file.FileManager.PreparePath(path);
        // Any IPage source gets its page number appended.
        if(file is IPage page)
        {
            key=GetCacheKey(path,page.PageNumber);
            return true;
        }
        key=GetCacheKey(path);
        return true;
    }
    static CacheKey GetCacheKey(string? path)
    {
        return new(path!);
    }
    static CacheKey GetCacheKey(string? path,int pageNumber)
    {
        return new($"{path}:{pageNumber}");
    }
    IFileManager FileManager{get;}
}
