/*
 * Fills supplier portal sign-in forms inside a WebView2 browser, and stores the per-portal sign-in
 * profiles used for that. FillAsync checks the page origin and the password first. If a profile
 * exists for the account, it hands the work to PortalSignIn.UseFormAsync. Otherwise it injects a
 * heuristic script that finds the form on its own. PortalSignInProfiles reads and writes a JSON
 * array of profiles, and it validates every route and control selector on lookup and on save.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;

namespace TedarikciPlus;

internal static class LoginPrefill
{
    /// <summary>
    /// The script gives up unless it runs in the top frame on the expected origin, finds exactly
    /// one visible password field that is not a new-password field, and any form posts to that same
    /// origin. Labels are lowercased with Turkish rules, stripped of diacritics, given "i" for "ı"
    /// and stripped of non-alphanumerics, so "Müşteri Kodu" becomes "musterikodu" and matches
    /// musterikod. The native value setter plus input and change events make framework-bound inputs
    /// register the values.
    /// </summary>
    internal const string Script =
        """
        (input=>{
            if(window!==window.top||location.origin!==input.origin)return false;
            const visible=e=>e.getClientRects().length>0&&getComputedStyle(e).visibility!=='hidden'&&!e.disabled&&!e.readOnly;
            const normalize=s=>String(s||'').toLocaleLowerCase('tr-TR').normalize('NFD').replace(/\p{M}/gu,'').replace(/ı/g,'i').replace(/[^a-z0-9]/g,'');
            const passwords=[...document.querySelectorAll('input[type=password]')].filter(visible);
            if(passwords.length!==1)return false;
            const password=passwords[0],form=password.form;
            const label=e=>normalize([e.name,e.id,e.placeholder,e.autocomplete,e.getAttribute('aria-label'),...[...e.labels||[]].map(l=>l.textContent)].join(' '));
            if(/newpassword|confirmpassword|yenisifre|sifretekrar/.test(label(password)))return false;
            if(form){try{if(new URL(form.getAttribute('action')||location.href,location.href).origin!==input.origin)return false;}catch{return false;}}
            const fields=[...(form||document).querySelectorAll('input')].filter(e=>visible(e)&&['text','email','tel','number',''].includes(e.type)&&!/captcha|otp|onetimecode|dogrulama|verification|guvenlik|sms/.test(label(e)));
            const customers=fields.filter(e=>/customer|carikod|caricode|bayikod|firmakod|companycode|clientcode|musterikod/.test(label(e)));
            const users=fields.filter(e=>!customers.includes(e)&&/username|kullanici|eposta|email|loginname|userid/.test(label(e)));
            if(customers.length>1||users.length>1)return false;
            const customer=customers[0];let user=users[0];
            const remaining=fields.filter(e=>e!==customer);if(!user&&remaining.length===1)user=remaining[0];
            if(!user)return false;
            const entries=[[customer,input.customer],[user,input.user],[password,input.password]].filter(([e])=>e);
            const setter=Object.getOwnPropertyDescriptor(HTMLInputElement.prototype,'value').set;
            for(const [e,v]of entries){setter.call(e,v||'');e.dispatchEvent(new Event('input',{bubbles:true}));e.dispatchEvent(new Event('change',{bubbles:true}));}
            return entries.every(([e,v])=>e.isConnected&&e.value===(v||''));
        })
        """;

    internal static async System.Threading.Tasks.Task<bool> FillAsync(
        CoreWebView2 browser, B2bPortalAddress address, SupplierAccount account,
        System.Threading.CancellationToken ct)
    {
        // A page that has moved to another origin, or an account with no password, is never
        // filled.
        if(!address.IsSameOrigin(browser.Source)||string.IsNullOrEmpty(account.Password))return false;
        // With a known profile, success means only the "filled" result of the profile-driven path.
        if(PortalSignInProfiles.Local.Find(account)!=null)
            return await PortalSignIn.UseFormAsync(browser,address,account,false,ct)=="filled";
        // Serializing to JSON makes a valid object literal, so quotes or backslashes in a password
        // stay inside a string and cannot alter the appended call.
        var input=JsonSerializer.Serialize(
            new{origin=address.Origin,customer=account.CustomerCode,user=account.UserName,password=account.Password});
        // ExecuteScriptAsync returns the script's result as JSON text, so success is the literal
        // "true". WaitAsync lets cancellation stop the wait.
        return(await browser.ExecuteScriptAsync(Script+"("+input+")").WaitAsync(ct))=="true";
    }
}

// Sign-in selectors are code learned from the exact portal. They shape a foreign form, not the
// domain model; every corroboration of a field below remains a whitelisted data operation.
internal sealed class PortalSignInProfiles(string path)
{
    internal static PortalSignInProfiles Local { get; } = new(
        Path.Combine(AccountStore.DirectoryPath,"portal-signin-profiles.json"));

    internal PortalSignInProfile? Find(SupplierAccount account)
    {
        // Training accounts use the first valid local profile whose key matches the search-profile
        // key. All other accounts use the shared catalog entry.
        if(SharedSupplierCatalog.IsTraining(account))return Read().FirstOrDefault(
            profile=>profile.Key==PortalSearchProfiles.Key(account)&&IsValid(profile));
        return SharedSupplierCatalog.Find(account)?.SignIn;
    }

    private PortalSignInProfile[] Read()
    {
        // Read turns any I/O, permission or parse failure into "no profiles". ReadFile treats only
        // a missing file as empty, so TrySave fails on a corrupt file instead of overwriting it.
        try{return ReadFile();}
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or JsonException)
        {return[];}
    }

    private PortalSignInProfile[] ReadFile()
    {
        try
        {
            // A file containing just "null" counts as corrupt rather than empty.
            return JsonSerializer.Deserialize<PortalSignInProfile[]>(File.ReadAllText(path))
                ?? throw new JsonException();
        }
        // A missing profile is the normal first-run state, not user data to destroy.
        catch(Exception ex) when(ex is FileNotFoundException or DirectoryNotFoundException)
        {return[];}
    }

    internal bool TrySave(PortalSignInProfile profile)
    {
        if(!IsValid(profile))return false;
        // The unique temp name keeps concurrent saves apart. Writing there and then moving it over
        // the target means readers never see a half-written file.
        var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Any earlier profile with the same key is dropped, and the new one goes at the end.
            File.WriteAllText(temp,JsonSerializer.Serialize(
                ReadFile().Where(item=>item.Key!=profile.Key).Append(profile)));
            File.Move(temp,path,true);return true;
        }
        catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or JsonException)
        {return false;}
        finally{try{File.Delete(temp);}catch(Exception ex) when(ex is IOException or UnauthorizedAccessException){}}
    }

    /// <summary>
    /// A password input, a submit control and at least one of customer or user are required. The
    /// Distinct count check rejects two roles that point at the same control, for example a user
    /// field equal to the password field.
    /// </summary>
    internal static bool IsValid(PortalSignInProfile profile)=>
        !string.IsNullOrWhiteSpace(profile.Key)&&IsRoute(profile.Route)&&IsControl(profile.Password)&&
        profile.Password.Tag=="input"&&IsControl(profile.Submit)&&profile.Submit.Tag
            is "button" or "input" or "a" or "div" or "span"&&
        (profile.Customer==null||IsField(profile.Customer))&&
        (profile.User==null||IsField(profile.User))&&
        (profile.Customer!=null||profile.User!=null)&&
        new[]{profile.Customer,profile.User,profile.Password,profile.Submit}
            .OfType<PortalSignInControl>().Distinct().Count()==
        new[]{profile.Customer,profile.User,profile.Password,profile.Submit}
            .Count(item=>item!=null);

    /// <summary>
    /// "/giris/login" passes. "//host", "/a/../b" and empty or over-256-character routes fail.
    /// </summary>
    internal static bool IsRoute(string? route)=>route is{Length:>0 and <=256}&&
        Regex.IsMatch(route,"^/(?!/)[a-zA-Z0-9/_\\-.]*$")&&
        !route.Split('/').Any(part=>part
            is"."or"..");

    private static bool IsField(PortalSignInControl control)=>
        control.Tag=="input"&&IsControl(control);

    /// <summary>
    /// A path selector must look like "html&gt;body&gt;div:nth-of-type(2)&gt;input:nth-of-type(1)":
    /// 1 to 18 steps, with indexes from 1 to 9999.
    /// </summary>
    internal static bool IsControl(PortalSignInControl? control)=>control is not null&&
        control.Tag is{}&&control.Name is{Length:>0 and <=300}&&
        Regex.IsMatch(control.Tag,"^[a-z][a-z0-9-]{0,29}$")&&
        (control.Attribute is"id"or"name"or"data-testid"||
         (control.Attribute=="path"&&
          Regex.IsMatch(control.Name,
              "^html>body(?:>[a-z][a-z0-9-]*:nth-of-type\\([1-9][0-9]{0,3}\\)){1,18}$")));
}
