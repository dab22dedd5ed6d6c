namespace OblaRo.Graphics.Rendering;

/// <summary>Identifies the GL implementation, which determines the available extensions and debug-output availability.</summary>
public enum GlBackend
{
	/// <summary>Native desktop OpenGL (WGL/GLX). Supports KHR_debug and all extension-based renderers.</summary>
	Native,
	/// <summary>ANGLE (Almost Native Graphics Layer Engine) over a host D3D11 device (ANGLE_d3d_share_handle). No KHR_debug.</summary>
	Angle,
	/// <summary>ANGLE over a host D3D11 device using ANGLE's built-in WARP software driver (ANGLE_platform_angle_device_type_warp).</summary>
	AngleWarp,
	/// <summary>Desktop OpenGL through WGL: the native backend.</summary>
	Wgl = Native,
	/// <summary>Desktop OpenGL through a GLFW window: the native backend.</summary>
	Desktop = Native,
	/// <summary>OpenGL ES, as ANGLE provides it.</summary>
	OpenGLES = Angle,
	/// <summary>ANGLE over Direct3D 11, whose textures Direct3D 9Ex can share.</summary>
	AngleD3D11 = Angle,
	/// <summary>ANGLE's WARP software rasterizer.</summary>
	Warp = AngleWarp,
}
